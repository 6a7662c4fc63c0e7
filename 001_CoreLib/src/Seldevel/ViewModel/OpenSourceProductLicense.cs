/*
 * Data holder for one licence entry: its ID, product name, licence type, link and full text.
 */
namespace Seldevel.ViewModel
{
	public class OpenSourceProductLicense
	{
		public OpenSourceProductLicense()
		{
		}

		public string ID { get; set; }
		public string ProductName { get; set; }
		public string LicenseType { get; set; }
		public string LicenseLink { get; set; }
		public string LicenseContent { get; set; }
	}
}
