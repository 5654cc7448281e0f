// Part of the engine stand-in: shaders, materials, meshes and renderers (values only, nothing is drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        private Shader(string name) { this.name = name; }

        public bool isSupported => true;

        // Every shader the code asks for exists in the stand-in.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out var id)) PropertyIds[name] = id = PropertyIds.Count + 1;
            return id;
        }

        /// <summary>
        /// These global setters do nothing in this stub, unlike Unity, which stores the values for
        /// shaders to read.
        /// </summary>
        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalInt(int nameID, int value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; set; }
        /// <summary>
        /// In this stub color is a separate field that is not linked to any float property set
        /// through SetFloat.
        /// </summary>
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// Unity checks whether the material's shader has the property; this stub always says yes.
        /// </summary>
        public bool HasProperty(string name) => true;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        /// <summary>
        /// RecalculateNormals and RecalculateBounds do nothing in this stub.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MotionVectorGenerationMode { Object = 1, ForceNoMotion = 2 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        public void RecalculateBounds() { }
    }

    public enum AnimatorCullingMode { CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }
}
