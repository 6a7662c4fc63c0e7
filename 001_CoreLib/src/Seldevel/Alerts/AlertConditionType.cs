/*
 * Plain data record describing one kind of alert condition; it holds values only and has no
 * behaviour of its own.
 */
using System;
using Newtonsoft.Json.Linq;


namespace Seldevel.Alerts {
    public class AlertConditionType {
        public string ID;
        public string Name;
        public string Path;
        public JObject Package;
        /// <summary>
        /// Factory delegate that returns an AlertCondition when invoked; it stays null until a
        /// caller assigns it.
        /// </summary>
        public Func<AlertCondition> Constructor;
        public string EditorIncludeFilename;
        public string MetaIncludeFilename;
        public string ClientJSFilename;
    }
}
