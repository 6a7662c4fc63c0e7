namespace CoreLib
{
    internal sealed class OutlineType
    {
        internal static nuint HideDevice(float[] items)
        {
            // Returns the float array's length as nuint; a null array throws.
            return (nuint)items.Length;
        }
    }
}
