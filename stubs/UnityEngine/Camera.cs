// Part of the engine stand-in: cameras (values only, nothing is rendered).
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public static Camera main =>
            Object.FindObjectsByType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; } = -1f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
        public bool useOcclusionCulling { get; set; } = true;
    }

    public enum KeyCode { Tab = 9, Return = 13, KeypadEnter = 271 }

    // Legacy input: only the pointer position is read (as a fallback); the Input System feeds it.
    public static class Input
    {
        public static Vector3 mousePosition { get; internal set; }
    }
}
