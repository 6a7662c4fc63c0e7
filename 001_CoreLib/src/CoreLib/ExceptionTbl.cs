/*
 * Tests whether an exception is a given type, including one carried across a remoting boundary as
 * a JSON ExceptionBundle. DeviceService.HideDevice checks the object's own type first, then defers
 * to what AssistantStack returns. PluginSite compares the type name recorded in its bundle, and
 * JoinBookmark walks the InnerException chain until AssistantStack finds a match.
 */
using System;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public static class DeviceService
    {
        public static bool HideDevice<TException>(this Exception exception) where TException : Exception
        {
            if (exception is TException) return true;
            if (AssistantStack.HideDevice(exception) != null)
                return AssistantStack.HideDevice(exception).HideDevice<TException>();
            return false;
        }
    }
    public class PluginSite : Exception
    {
        public PluginSite(string message, string bundleJson) : base(message)
        {
            // JSON that fails to deserialize still yields a Bundle, built from a wrapper exception
            // that keeps the raw JSON in its Data.
            try { Bundle = JsonConvert.DeserializeObject<ExceptionBundle>(bundleJson); }
            // Outdated exception format
            catch (Exception ex)
            {
                Exception wrapped = new Exception(StreamEventArgs.HideDevice(45952), ex);
                wrapped.Data[StreamEventArgs.HideDevice(46029)] = bundleJson;
                Bundle = new ExceptionBundle(wrapped);
            }
        }

        private ExceptionBundle bundle;
        public ExceptionBundle Bundle
        {
            get { return bundle; }
            private set { bundle = value; }
        }

        public bool HideDevice<TException>() where TException : Exception
        {
            // Compares full type names, so only the exact type matches; unlike the `is` test,
            // derived types of TException do not count.
            return Bundle.ExceptionType == typeof(TException).FullName;
        }

        /// <summary>
        /// Falls back to the constructor's message when Bundle is null.
        /// </summary>
        public override string Message => Bundle?.Message ?? base.Message;

        public static PluginSite JoinBookmark(Exception exception)
        {
            if (AssistantStack.HideDevice(exception) != null)
                return PackageEventArgs.HideDevice(exception);
            if (exception.InnerException != null)
                return JoinBookmark(exception.InnerException);
            return null;
        }
    }
}
