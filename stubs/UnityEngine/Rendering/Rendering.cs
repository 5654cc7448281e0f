// Part of the engine stand-in: render-pipeline settings (values only).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum IndexFormat { UInt32 = 1 }

    public enum GraphicsDeviceType { Null = 4 }

    public class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultTerrainMaterial => null;
    }

    // No scriptable render pipeline: the code takes the built-in path.
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
