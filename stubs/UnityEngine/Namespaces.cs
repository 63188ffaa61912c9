// Stand-in for UnityEngine, written for this plug-in: namespaces that src/ imports and uses nothing from.
namespace UnityEngine.Animations { internal static class NamespaceMarker { } }
namespace Unity.Collections.LowLevel.Unsafe { internal static class NamespaceMarker { } }
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
