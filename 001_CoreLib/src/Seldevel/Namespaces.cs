// Namespaces that the code imports but takes nothing from; each holds one placeholder so that the
// using directives resolve.
namespace Seldevel.Interfaces { internal static class NamespacePlaceholder { } }
namespace Seldevel.Rendering { internal static class NamespacePlaceholder { } }
namespace Seldevel.Localization { internal static class NamespacePlaceholder { } }
namespace Seldevel.Alerts.Actions.Rendering { internal static class NamespacePlaceholder { } }
namespace Seldevel.Traffic.Daq { internal static class NamespacePlaceholder { } }
namespace Seldevel.Traffic.MultiCollector { internal static class NamespacePlaceholder { } }
namespace Seldevel.Hosting { internal static class NamespacePlaceholder { } }
namespace Seldevel.Logs { internal static class NamespacePlaceholder { } }
namespace Seldevel.ExceptionManagement.Containers { internal static class NamespacePlaceholder { } }
namespace Seldevel.Utility { internal static class NamespacePlaceholder { } }
