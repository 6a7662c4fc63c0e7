/*
 * Base layout state shared by summary and trace windows: position, splitter, column states, time
 * graph view span and focus period.
 */
using Seldevel.Common;
using CoreLib;
using Newtonsoft.Json;
using System;

namespace Seldevel.ViewModel
{
	public class WindowDetails
	{
		public WindowDetails()
		{
		}

		public SeldevelRect WindowPosition { get; set; }
		public float SplitterBarLocation { get; set; }
		public CommandList ColumnDisplayStates { get; set; }

		public TimeSpan TimeGraphViewPeriod { get; set; }

		public Double FocusPeriod { get; set; }
	}
}
