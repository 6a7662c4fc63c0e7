/*
 * Extension lookups over a list of generator descriptions that map a generator ID to the display
 * name of its packet type and back. Both compare through MemoryAttribute.HideDevice and take the
 * first match in list order.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using System.Linq;
    using Seldevel;
    using Seldevel.PacketGenerator;

    public static class DiskQueue
    {
        public static string GetPacketTypeName(this List<PacketGenInfo> generators, string id)
        {
            var self = generators.FirstOrDefault(info => MemoryAttribute.HideDevice(info.ID, id));
            if (self == null)
            {
                // No generator matched the ID, so callers get null rather than a display name.
                return null;
            }

            return Utils.EnumExtensions.GetDisplayName(self.GenericPacketType);
        }

        public static string GetGeneratorId(this List<PacketGenInfo> generators, string typeName)
        {
            var self = generators.FirstOrDefault(info => MemoryAttribute.HideDevice(Utils.EnumExtensions.GetDisplayName(info.GenericPacketType), typeName));
            if (self == null)
            {
                // No display name matched, so the first generator is the default; First throws
                // InvalidOperationException when the list is empty.
                self = generators.First();
            }

            return self.ID;
        }
    }
}
