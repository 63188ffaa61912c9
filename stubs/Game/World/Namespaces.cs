// Stand-in for the game, written for this plug-in: namespaces that src/ imports and uses nothing from.
namespace SoftReferenceableAssets { internal static class NamespaceMarker { } }
namespace GUIFramework { internal static class NamespaceMarker { } }
