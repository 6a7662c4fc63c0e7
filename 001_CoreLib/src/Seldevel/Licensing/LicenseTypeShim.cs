/*
 * Plain integer fields give three license tiers their numeric codes.
 */
namespace Seldevel.Licensing
{
	public class LicenseTypeShim
	{
		public int Free = 100;

		public int Standard = 1;

		public int Professional = 3;
	}
}
