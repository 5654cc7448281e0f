// Part of the engine stand-in: terrain heights, splat maps and terrain height queries.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Terrain heights and splat maps are held in memory, and height queries are answered by
    /// bilinear sampling. Terrain.SampleHeight and TerrainCollider both go through
    /// TerrainHeight.Sample, which maps a world point to normalized coordinates over the terrain's
    /// size. Nothing is drawn.
    /// </summary>
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; }
        public Vector2 tileSize { get; } = new Vector2(15f, 15f);
        public Vector4 diffuseRemapMin { get; } = Vector4.zero;
        public Vector4 diffuseRemapMax { get; } = Vector4.one;
    }

    public sealed class TerrainData : Object
    {
        private int resolution = 33;
        private float[,] heights = new float[33, 33];
        private int alphaResolution = 16;
        private float[,,] alphamaps = new float[16, 16, 0];
        private Vector3 sizeValue = new Vector3(1000f, 600f, 1000f);

        public int heightmapResolution
        {
            get => resolution;
            set
            {
                resolution = Mathf.ClosestPowerOfTwo(Mathf.Clamp(value, 33, 4097) - 1) + 1;
                heights = new float[resolution, resolution];
            }
        }

        public Vector3 size { get => sizeValue; set => sizeValue = value; }

        public Vector3 heightmapScale => new Vector3(sizeValue.x / (resolution - 1), sizeValue.y, sizeValue.z / (resolution - 1));

        public int alphamapResolution
        {
            get => alphaResolution;
            set
            {
                alphaResolution = Mathf.ClosestPowerOfTwo(Mathf.Clamp(value, 16, 2048));
                alphamaps = new float[alphaResolution, alphaResolution, terrainLayers.Length];
            }
        }

        public int alphamapWidth => alphaResolution;
        public int alphamapHeight => alphaResolution;
        public int baseMapResolution { get; set; } = 1024;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        // Heights are [z, x], stored 0..1.
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (var z = 0; z < values.GetLength(0) && yBase + z < resolution; z++)
                for (var x = 0; x < values.GetLength(1) && xBase + x < resolution; x++)
                    heights[yBase + z, xBase + x] = Mathf.Clamp01(values[z, x]);
        }

        public float GetHeight(int x, int y) =>
            heights[Mathf.Clamp(y, 0, resolution - 1), Mathf.Clamp(x, 0, resolution - 1)] * sizeValue.y;

        // Bilinear height in world units (relative to the terrain) at normalized coordinates.
        public float GetInterpolatedHeight(float x, float y)
        {
            var fx = Mathf.Clamp01(x) * (resolution - 1);
            var fz = Mathf.Clamp01(y) * (resolution - 1);
            var x0 = Math.Min((int)fx, resolution - 2);
            var z0 = Math.Min((int)fz, resolution - 2);
            var tx = fx - x0;
            var tz = fz - z0;
            var h0 = heights[z0, x0] + (heights[z0, x0 + 1] - heights[z0, x0]) * tx;
            var h1 = heights[z0 + 1, x0] + (heights[z0 + 1, x0 + 1] - heights[z0 + 1, x0]) * tx;
            return (h0 + (h1 - h0) * tz) * sizeValue.y;
        }

        // Alphamaps are [z, x, layer].
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            var layers = map.GetLength(2);
            if (alphamaps.GetLength(2) != layers) alphamaps = new float[alphaResolution, alphaResolution, layers];
            for (var z = 0; z < map.GetLength(0) && y + z < alphaResolution; z++)
                for (var i = 0; i < map.GetLength(1) && x + i < alphaResolution; i++)
                    for (var l = 0; l < layers; l++)
                        alphamaps[y + z, x + i, l] = map[z, i, l];
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var layers = alphamaps.GetLength(2);
            var result = new float[height, width, layers];
            for (var z = 0; z < height; z++)
                for (var i = 0; i < width; i++)
                    for (var l = 0; l < layers; l++)
                        result[z, i, l] = alphamaps[y + z, x + i, l];
            return result;
        }

        /// <summary>
        /// This does nothing, unlike Unity, which marks the base map for regeneration.
        /// </summary>
        public void SetBaseMapDirty() { }
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains =>
            Object.FindObjectsByType<Terrain>().Where(t => t.enabled && t.terrainData != null).ToArray();

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain", typeof(Terrain), typeof(TerrainCollider));
            go.GetComponent<Terrain>().terrainData = assignTerrain;
            go.GetComponent<TerrainCollider>().terrainData = assignTerrain;
            return go;
        }

        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public Material splatBaseMaterial => materialTemplate;
        public bool drawInstanced { get; set; }
        public float basemapDistance { get; set; } = 1000f;
        public float heightmapPixelError { get; set; } = 5f;
        public bool allowAutoConnect { get; set; } = true;
        public bool drawHeightmap { get; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.TwoSided;
        public int groupingID { get; set; }

        /// <summary>
        /// This does nothing, unlike Unity, which makes pending terrain changes take effect.
        /// </summary>
        public void Flush() { }

        // Height relative to the terrain's own position.y; clamps to the edge outside the bounds.
        public float SampleHeight(Vector3 worldPosition) => TerrainHeight.Sample(terrainData, transform.position, worldPosition);
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        // Only straight-down rays are answered (the only kind the code casts).
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || terrainData == null || !gameObject.activeInHierarchy) return false;
            if (ray.direction.y > -0.999f) return false;
            var origin = ray.origin;
            var position = transform.position;
            var size = terrainData.size;
            if (origin.x < position.x || origin.x > position.x + size.x || origin.z < position.z || origin.z > position.z + size.z) return false;
            var h = TerrainHeight.Sample(terrainData, position, origin) + position.y;
            if (h > origin.y || h < origin.y - maxDistance) return false;
            // The normal comes from central differences taken half a heightmap cell either side,
            // not from the terrain's triangles as in Unity. For example, 1000 units wide at
            // resolution 33 gives a cell of 31.25, so e = 15.625.
            var e = Math.Max(0.01f, terrainData.heightmapScale.x * 0.5f);
            var dx = (TerrainHeight.Sample(terrainData, position, origin + new Vector3(e, 0f, 0f)) - TerrainHeight.Sample(terrainData, position, origin - new Vector3(e, 0f, 0f))) / (2f * e);
            var dz = (TerrainHeight.Sample(terrainData, position, origin + new Vector3(0f, 0f, e)) - TerrainHeight.Sample(terrainData, position, origin - new Vector3(0f, 0f, e))) / (2f * e);
            hitInfo = new RaycastHit
            {
                point = new Vector3(origin.x, h, origin.z),
                normal = new Vector3(-dx, 1f, -dz).normalized,
                distance = origin.y - h,
                collider = this,
            };
            return true;
        }
    }

    internal static class TerrainHeight
    {
        public static float Sample(TerrainData data, Vector3 terrainPosition, Vector3 worldPosition)
        {
            if (data == null) return 0f;
            var size = data.size;
            var u = size.x > 0f ? (worldPosition.x - terrainPosition.x) / size.x : 0f;
            var v = size.z > 0f ? (worldPosition.z - terrainPosition.z) / size.z : 0f;
            return data.GetInterpolatedHeight(u, v);
        }
    }
}
