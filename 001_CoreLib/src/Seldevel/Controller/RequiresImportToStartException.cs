using System;
using CoreLib;

namespace Seldevel.Controller
{
    /// <summary>
    /// Exception thrown when a user tries to start a collector that 
    /// belongs to a configuration that has been tampered with (by editing 
    /// its tce file manually). The required fix is to re-import the tce file
    /// so that a matching checksum is recorded.
    /// </summary>
    public class RequiresImportToStartException : Exception
    {
        /// <summary>
        /// The message is taken from the string table.
        /// </summary>
        public RequiresImportToStartException()
            : base(Strings.Instance.GetStr(2530))
        { }

        /// <summary>
        /// Use this form to supply a custom message and keep the cause.
        /// </summary>
        public RequiresImportToStartException(String msg, Exception inner)
            : base(msg, inner)
        { }
    }
}
