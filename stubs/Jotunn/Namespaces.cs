// Stand-in for Jotunn, written for this plug-in: namespaces that src/ imports and uses nothing from.
namespace Jotunn.Extensions { internal static class NamespaceMarker { } }
namespace Jotunn.GUI { internal static class NamespaceMarker { } }
namespace Jotunn.Commands { internal static class NamespaceMarker { } }
namespace Jotunn.Core.Logging { internal static class NamespaceMarker { } }
