/*
 * A float rectangle that converts to and from text, always in the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Seldevel.Common
{
	public class SeldevelRect
	{
		public SeldevelRect()
		{ }

		public SeldevelRect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public float X { get; set; }
		public float Y { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }

		/// <summary>
		/// Invariant formatting writes "1.5" in any locale.
		/// </summary>
		public override string ToString() => string.Join(CoreLib.StreamEventArgs.HideDevice(179), new[] { X.ToString(CultureInfo.InvariantCulture), Y.ToString(CultureInfo.InvariantCulture), Width.ToString(CultureInfo.InvariantCulture), Height.ToString(CultureInfo.InvariantCulture) });

		public SeldevelRect Parse(string str)
		{
			// Segments after the fourth are ignored; fewer than four throws on indexing.
			// "0,0,10.5,20" gives width 10.5 and height 20.
			var segments = str.Split(',');
			return new SeldevelRect
			{
				X = float.Parse(segments[0], CultureInfo.InvariantCulture),
				Y = float.Parse(segments[1], CultureInfo.InvariantCulture),
				Width = float.Parse(segments[2], CultureInfo.InvariantCulture),
				Height = float.Parse(segments[3], CultureInfo.InvariantCulture),
			};
		}
	}
}
