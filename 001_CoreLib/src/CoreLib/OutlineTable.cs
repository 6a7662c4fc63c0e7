namespace CoreLib
{
    internal sealed class OutlineTable
    {
        internal static nuint HideDevice(DirectoryScope.GatewayInterface[] items)
        {
            // Returns a DirectoryScope.GatewayInterface array's length as nuint; a null array
            // throws.
            return (nuint)items.Length;
        }
    }
}
