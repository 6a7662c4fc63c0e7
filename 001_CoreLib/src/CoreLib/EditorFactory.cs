namespace CoreLib
{
    internal sealed class EditorFactory
    {
        internal static double[] HideDevice(int length)
        {
            return new double[length];
        }
    }
}
