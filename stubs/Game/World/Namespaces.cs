// Stand-in for the game, written for this plug-in: namespaces that src/ imports and uses nothing from.
namespace GUIFramework { internal static class NamespaceMarker { } }
