namespace CoreLib
{
    internal sealed class PcitureTree
    {
        internal static WindowDesigner HideDevice(AssistantProvider definition)
        {
            return definition;
        }
    }
}
