using System;

// ReSharper disable once CheckNamespace
namespace CoreLib
{
    /// <summary>
    /// The type of exception thrown when a SettingsFile times out waiting to read/write.
    /// This should probably be handled fairly gracefully in your UI code.
    /// It will often be the case that you will not want to propagate this exception to the point where it crashes a live program,
    /// especially if it only happens to a setting saved upon terminating your app.
    /// </summary>
    public class ActivityDictionary : Exception
    {
        /// <summary>
        /// This is thrown when the settings-file lock is not acquired within the wait time.
        /// </summary>
        public ActivityDictionary(string message) : base(message)
        {
        }
    }
}
