/*
 * Static helpers that test a license's mode against single mode values, read its cloud flag, and
 * decide whether maintenance still counts. Four text methods share GetModeText; each picks the
 * effective or entitled mode and the short or long form. DeployConfig returns a base URL, adding
 * the license key code as a parameter when one is present.
 */
using System;
using Seldevel.Licensing;

namespace CoreLib
{
	public static class SolutionScope
	{
		/// <summary>
		/// The delegate runs on each call, so the mode is read at the moment of the check rather
		/// than when the delegate was built.
		/// </summary>
		public static bool HideDevice(this Func<LicenseStatusMode> getMode)
		{
		    return getMode() == LicenseStatusMode.Free;
		}

        public static bool HideDevice(this LicenseStatusMode mode)
        {
            return mode == LicenseStatusMode.Free;
        }

        public static bool HideDevice(ILicense license)
        {
            return license.EffectiveMode == LicenseStatusMode.Free;
        }

        public static bool JoinBookmark(ILicense license)
        {
            return license.EffectiveMode == LicenseStatusMode.Professional;
        }
        
        public static bool EnableEditor(ILicense license)
        {
            return license.EffectiveMode == LicenseStatusMode.Standard;
        }

        public static bool UnregisterServer(ILicense license)
        {
            return license.CloudConnectEnabled;
        }

        /// <summary>
        /// If LineLoader.HideDevice returns false for the maintenance date and the current local
        /// time, the answer falls back to IsSubscription; otherwise it is true whatever the
        /// subscription state.
        /// </summary>
        public static bool LoadPackage(ILicense license)
        {
            if (!LineLoader.HideDevice(license.MaintenanceGoodThrough, DateTime.Now))
                return license.IsSubscription;
            return true;
        }

        private static string GetModeText(LicenseStatusMode mode, bool longForm)
        {
            // Standard is the only mode with separate short and long texts; any mode not listed,
            // including values outside the enum's names, falls to the default text.
            switch (mode)
            {
                case LicenseStatusMode.Free:
                    return StreamEventArgs.HideDevice(39754);
                case LicenseStatusMode.Professional:
                    return StreamEventArgs.HideDevice(39763);
                case LicenseStatusMode.Standard:
                    if (!longForm)
                        return StreamEventArgs.HideDevice(39770);
                    return StreamEventArgs.HideDevice(39787);
                default:
                    return StreamEventArgs.HideDevice(39794);
            }
        }

        public static string OrderXmlFile(this ILicense license)
        {
            return GetModeText(license.EffectiveMode, false);
        }

        public static string HideProcess(this ILicense license)
        {
            return GetModeText(license.EffectiveMode, true);
        }

        public static string CopyPage(this ILicense license)
        {
            return GetModeText(license.EntitledMode, false);
        }

        public static string OrderStub(this ILicense license)
        {
            return GetModeText(license.EntitledMode, true);
        }

        public static string DeployConfig(this ILicense license)
        {
            var url = TreeNodeAttribute.currentData;
            // A null or empty key code leaves the base URL as it is; otherwise
            // IconOptions.HideDevice gets the URL, a parameter name and the key code.
            if (!string.IsNullOrEmpty(license.LicenseKeyCode))
                url = IconOptions.HideDevice(url, StreamEventArgs.HideDevice(39809), license.LicenseKeyCode);
            return url;
        }
    }
}
