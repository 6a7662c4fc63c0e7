/*
 * Plain integer fields give five subscription states numeric codes; Terminated is zero.
 */
namespace Seldevel.Licensing
{
	public class SubscriptionStatusShim
	{
		public int Terminated;

		public int Active = 1;

		public int Failed = 3;

		public int Cancelled = 2;

		public int ExpiredNoServer = 4;
	}
}
