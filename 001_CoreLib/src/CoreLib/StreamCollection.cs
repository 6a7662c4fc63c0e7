namespace CoreLib
{
    using System.Xml.Linq;

    internal sealed class StreamCollection
    {
        internal static XName HideDevice(string name)
        {
            return (XName)name;
        }
    }
}
