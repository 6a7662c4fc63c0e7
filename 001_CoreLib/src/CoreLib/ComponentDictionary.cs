namespace CoreLib
{
    internal sealed class ComponentDictionary
    {
        internal static float[] HideDevice(int length)
        {
            return new float[length];
        }
    }
}
