// Stand-in for a hidden string table: GetStr returns markers made from the number alone, not
// text. GetString reads visible resource keys; its labels are made up from the keys, with the
// placeholders its callers fill.
namespace Seldevel.Controller
{
    using System.Collections.Generic;

    public class Strings
    {
        public static readonly Strings Instance = new Strings();

        private static readonly Dictionary<string, string> labels = new Dictionary<string, string>
        {
            ["ImportingAddin"] = "Importing {0} of {1}: {2} {3}",
            ["Cancelled"] = "Cancelled",
            ["CollectorImportError"] = "Import of {0} failed",
            ["ImportFinished"] = "Import finished",
            ["CollectorServerTargetName"] = "{1} ({0})",
            ["CollectorTargetNameAndQuery"] = "{0}{1}",
            ["StormOutputHeader"] = "workspace.json",
            ["StormOutputDataFileName"] = "{0}.pp2",
        };

        public string GetStr(int id) => "#" + id;

        public static string GetString(string key) => labels[key];
    }
}
