/*
 * Plain data record describing one kind of alert action; it holds values only and has no behaviour
 * of its own.
 */
using System;
using Newtonsoft.Json.Linq;


namespace Seldevel.Alerts {
    public class AlertActionType {
        public string ID;
        public string Name;
        public string Path;
        public JObject Package;
        /// <summary>
        /// Factory delegate that returns an AlertAction when invoked; it stays null until a caller
        /// assigns it.
        /// </summary>
        public Func<AlertAction> Constructor;
        public string EditorIncludeFilename;
        public string MetaIncludeFilename;
        public string ClientJSFilename;
    }
}
