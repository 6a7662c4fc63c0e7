namespace CoreLib
{
    internal sealed class FunctionSerializer
    {
        /// <summary>
        /// Allocates an ActionTable array of the given length, with entries at default values.
        /// </summary>
        internal static ActionTable[] HideDevice(int length)
        {
            return new ActionTable[length];
        }
    }
}
