/*
 * Chooses the material a Terrain renders with, accepting only materials whose shader is the URP or
 * HDRP terrain lit shader. Resolve tries the configured material, then the render pipeline's
 * default terrain material, then a runtime material built on the URP terrain shader, and gives
 * null if none qualify; Describe reports which source a terrain ended up with.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Geo
{
    public static class TerrainMaterialBinding
    {
        private const string UrpTerrainLitShader = "Universal Render Pipeline/Terrain/Lit";
        private const string HdrpTerrainLitShader = "HDRP/TerrainLit";
        private const string InternalErrorShader = "Hidden/InternalErrorShader";
        /// <summary>
        /// Cached across calls so terrains share one runtime material instead of each Resolve
        /// creating a new one.
        /// </summary>
        private static Material runtimeUrpTerrainMaterial;

        public static void Apply(Terrain terrain, Material configuredMaterial)
        {
            if (terrain == null)
                return;

            terrain.materialTemplate = Resolve(configuredMaterial);
        }

        public static Material Resolve(Material configuredMaterial)
        {
            if (IsUsableTerrainMaterial(configuredMaterial))
                return configuredMaterial;

            var pipeline = GraphicsSettings.currentRenderPipeline;
            var pipelineMaterial = pipeline != null ? pipeline.defaultTerrainMaterial : null;
            if (IsUsableTerrainMaterial(pipelineMaterial))
                return pipelineMaterial;

            var urpShader = Shader.Find(UrpTerrainLitShader);
            if (urpShader != null && urpShader.isSupported)
            {
                // Rebuilt when missing or when Shader.Find returns a different shader object than
                // the cached material uses.
                if (runtimeUrpTerrainMaterial == null || runtimeUrpTerrainMaterial.shader != urpShader)
                {
                    runtimeUrpTerrainMaterial = new Material(urpShader)
                    {
                        name = "ALTEREN_Runtime_URP_TerrainLit",
                        hideFlags = HideFlags.DontSave
                    };
                }

                return runtimeUrpTerrainMaterial;
            }

            // Null here makes Apply assign a null materialTemplate to the terrain.
            return null;
        }

        public static bool ShouldUsePipelineDefault(Material configuredMaterial)
        {
            return !IsUsableTerrainMaterial(configuredMaterial);
        }

        public static string Describe(Terrain terrain)
        {
            if (terrain == null)
                return "missing";
            var material = terrain.materialTemplate;
            if (material == null)
                return "missing";
            var shader = material.shader;
            var shaderName = shader != null ? shader.name : "shader-missing";
            var pipeline = GraphicsSettings.currentRenderPipeline;
            var pipelineMaterial = pipeline != null ? pipeline.defaultTerrainMaterial : null;
            // Only reference identity with the pipeline default counts as pipeline; any other
            // material, including the cached runtime one, is labelled configured.
            return ReferenceEquals(material, pipelineMaterial)
                ? $"pipeline:{material.name}/{shaderName}"
                : $"configured:{material.name}/{shaderName}";
        }

        private static bool IsUsableTerrainMaterial(Material material)
        {
            if (material == null)
                return false;
            var shader = material.shader;
            // An unsupported shader or the error shader Unity substitutes for broken ones
            // disqualifies the material before the name check.
            if (shader == null || !shader.isSupported || shader.name == InternalErrorShader)
                return false;
            return shader.name == UrpTerrainLitShader || shader.name == HdrpTerrainLitShader;
        }
    }
}
