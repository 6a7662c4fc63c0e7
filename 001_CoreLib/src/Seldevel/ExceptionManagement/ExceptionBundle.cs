using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// An exception as data: its type, message and stack trace, with a hash of the stack trace that
    /// groups repeats, and the time it was bundled. Travels and is stored as JSON.
    /// </summary>
    public class ExceptionBundle
    {
        public ExceptionBundle() { }

        public ExceptionBundle(Exception exception)
        {
            ExceptionType = exception.GetType().FullName;
            Message = exception.Message;
            StackTrace = exception.ToString();
            StackTraceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ExceptionType + exception.StackTrace)));
            DateTimeOccured = DateTime.UtcNow;
        }

        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string StackTraceHash { get; set; }
        public DateTime DateTimeOccured { get; set; }
        public long CloudID { get; set; }
        public bool WasServiceBoundaryException { get; set; }
        /// <summary>System information lines a support bundle carries (ToolboxScope.SetExceptionBundleSystemStates).</summary>
        public System.Collections.Generic.List<string> SystemStates { get; set; }

        public string ToJson(Formatting formatting) => JsonConvert.SerializeObject(this, formatting);
    }
}
