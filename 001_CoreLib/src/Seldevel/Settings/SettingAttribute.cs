using System;
using System.Collections.Generic;
using System.Globalization;
using Seldevel.Common;

namespace Seldevel.Settings
{
    /// <summary>
    /// Several instances may sit on one property; the one matching the running platform wins over
    /// the unspecified one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class SettingAttribute : Attribute
    {
        public object DefaultValue;
        public ProductOS Platform;
        public bool CanCopy = true;
        public bool IsEditable;

        public SettingAttribute(object defaultValue, ProductOS platform = ProductOS.NotSpecified, bool canCopy = true, bool isEditable = false)
        {
            this.DefaultValue = defaultValue;
            this.Platform = platform;
            this.CanCopy = canCopy;
            this.IsEditable = isEditable;
        }

        /// <summary>
        /// TimeSpan text is parsed invariantly with format "g" (d:hh:mm:ss.f), DateTime text with "o" (round trip), and a
        /// List&lt;string&gt; default is split on commas, so these types can appear in attribute
        /// arguments.
        /// </summary>
        public SettingAttribute(Type type, string defaultValue)
        {
            if (type == typeof (TimeSpan))
            {
                this.DefaultValue = TimeSpan.ParseExact(defaultValue, "g", (IFormatProvider) CultureInfo.InvariantCulture);
            }
            else if (type == typeof (DateTime))
            {
                this.DefaultValue = DateTime.ParseExact(defaultValue, "o", (IFormatProvider) CultureInfo.InvariantCulture);
            }
            else if (type == typeof (List<string>))
                this.DefaultValue = (object) new List<string>((IEnumerable<string>) defaultValue.Split(','));
            else
                this.DefaultValue = (object) defaultValue;
        }

        public SettingAttribute()
        {
        }
    }
}
