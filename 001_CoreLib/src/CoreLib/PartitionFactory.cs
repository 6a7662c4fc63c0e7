/*
 * Holds the bucket list that NetworkProvider returns. The parameterless constructor creates an
 * empty list, and the other constructor keeps a reference to the given list.
 */
using System.Collections.Generic;

using Remoting;

namespace CoreLib
{
	[ConstructClass(ConstructType.Mirror)]
	public class PartitionFactory : Seldevel.Model.IDataPointBuckets
	{
		public List<Seldevel.Model.IDataPointBucket> Points
		{
			get; set;
		}

		public PartitionFactory() => Points = new List<Seldevel.Model.IDataPointBucket>();

		public PartitionFactory(List<Seldevel.Model.IDataPointBucket> points) => Points = points;
	}
}
