/*
 * Owns one poolable water chunk: a GameObject holding a flat grid mesh whose topology is built
 * once from the definition's resolution and chunk size. SetPosition moves the chunk and samples a
 * water height for each grid vertex. It rewrites only the vertex heights and leaves the object
 * active only when some vertex has water. Release just hides the chunk for reuse, while Destroy
 * frees both the mesh and the object.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Garrovan.Game.Geo
{
    internal sealed class WaterChunkRenderer
    {
        private readonly MeshFilter filter;
        private readonly int resolution;
        private readonly float size;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uv;
        private readonly int[] triangles;

        public GameObject GameObject { get; }

        public MeshRenderer Renderer { get; }

        public Mesh Mesh { get; }

        public Vector2Int Coordinate { get; private set; }

        public WaterChunkRenderer(Transform parent, Material material, WaterDefinitionSnapshot definition, int index)
        {
            GameObject = new GameObject($"WaterChunk_{index}");

            GameObject.transform.SetParent(parent, false);

            filter = GameObject.AddComponent<MeshFilter>();
            Renderer = GameObject.AddComponent<MeshRenderer>();

            Renderer.sharedMaterial = material;
            Renderer.shadowCastingMode = definition.CastShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            Renderer.receiveShadows = definition.ReceiveShadows;

            // Resolution is the number of cells per side, clamped to at least 2; the grid has
            // resolution + 1 vertices per side for this renderer's whole lifetime.
            resolution = Mathf.Max(2, definition.MeshResolution);
            size = definition.ChunkSize;

            BuildTopology(resolution, size, out vertices, out uv, out triangles);

            Mesh = new Mesh
            {
                name = $"WaterGrid_{resolution}_{size:0}",
            };

            // Sixteen-bit indices reach only 65535: resolution 254 gives 255² = 65025 vertices and
            // stays 16-bit, while resolution 255 gives 65536 and needs UInt32.
            if (vertices.Length > ushort.MaxValue)
            {
                Mesh.indexFormat = IndexFormat.UInt32;
            }

            Mesh.vertices = vertices;
            Mesh.uv = uv;
            Mesh.triangles = triangles;
            Mesh.RecalculateNormals();

            filter.sharedMesh = Mesh;

            // New chunks start hidden until SetPosition finds water.
            GameObject.SetActive(false);
        }

        public bool SetPosition(Vector2Int coordinate, WaterDefinitionSnapshot definition, IWaterSurfaceProvider provider)
        {
            Coordinate = coordinate;

            GameObject.name = $"WaterChunk_{coordinate.x}_{coordinate.y}";

            float originX = coordinate.x * definition.ChunkSize;
            float originZ = coordinate.y * definition.ChunkSize;

            // Only X and Z move; absolute water heights go into vertex Y, so the transform stays
            // at Y 0.
            GameObject.transform.position = new Vector3(originX, 0f, originZ);

            bool hasWater = false;
            int pointsPerSide = resolution + 1;
            WaterSurfaceSample[] batchSamples = null;

            if (provider is IWaterGridSurfaceProvider batchProvider)
            {
                // The step equals the vertex spacing: size 64 with resolution 4 gives 16-unit
                // steps over 5 × 5 points.
                float stepX = size / resolution;
                float stepZ = size / resolution;
                batchProvider.TrySampleGrid(
                    originX,
                    originZ,
                    stepX,
                    stepZ,
                    pointsPerSide,
                    pointsPerSide,
                    out batchSamples);

                // A batch is used only if it has exactly one sample per vertex; anything else,
                // including the empty array a failed grid lookup returns, makes each vertex call
                // TrySample below.
                if (batchSamples != null && batchSamples.Length != pointsPerSide * pointsPerSide)
                {
                    batchSamples = null;
                }
            }

            for (int z = 0; z < pointsPerSide; z++)
            {
                float localZ = (float)z / resolution * size;

                for (int x = 0; x < pointsPerSide; x++)
                {
                    float localX = (float)x / resolution * size;

                    int sampleIndex = z * pointsPerSide + x;
                    float height = definition.BaseLevel;
                    WaterSurfaceSample sample = batchSamples != null
                        ? batchSamples[sampleIndex]
                        : WaterSurfaceSample.None;

                    // With no provider, every vertex sits at the definition's base level and the
                    // chunk counts as water.
                    if (provider == null)
                    {
                        hasWater = true;
                    }
                    else if (batchSamples != null && sample.HasWater ||
                        batchSamples == null && provider.TrySample(
                            originX + localX,
                            originZ + localZ,
                            out sample) && sample.HasWater)
                    {
                        height = sample.BaseLevel;
                        hasWater = true;
                    }

                    // The index follows BuildTopology's z * pointsPerSide + x layout, so with 5
                    // points per side, vertex (2, 3) is index 17.
                    vertices[sampleIndex].y = height;
                }
            }

            // An all-dry chunk skips the mesh upload, because it is hidden right after.
            if (hasWater)
            {
                Mesh.vertices = vertices;
                Mesh.RecalculateNormals();
                Mesh.RecalculateBounds();
            }

            GameObject.SetActive(hasWater);

            return hasWater;
        }

        public void Release()
        {
            GameObject.SetActive(false);
        }

        public void Destroy()
        {
            if (Mesh != null)
            {
                Object.Destroy(Mesh);
            }

            if (GameObject != null)
            {
                Object.Destroy(GameObject);
            }
        }

        private static void BuildTopology(
            int resolution,
            float size,
            out Vector3[] vertices,
            out Vector2[] uv,
            out int[] triangles)
        {
            int pointsPerSide = resolution + 1;

            vertices = new Vector3[pointsPerSide * pointsPerSide];
            uv = new Vector2[vertices.Length];
            triangles = new int[resolution * resolution * 6];

            for (int z = 0; z < pointsPerSide; z++)
            {
                float zFraction = (float)z / resolution;

                for (int x = 0; x < pointsPerSide; x++)
                {
                    float xFraction = (float)x / resolution;
                    int index = z * pointsPerSide + x;

                    vertices[index] = new Vector3(xFraction * size, 0f, zFraction * size);
                    uv[index] = new Vector2(xFraction, zFraction);
                }
            }

            int triangleIndex = 0;

            for (int z = 0; z < resolution; z++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    int a = z * pointsPerSide + x;
                    int b = a + 1;
                    int c = a + pointsPerSide;
                    int d = c + 1;

                    // Each cell splits into two triangles wound clockwise when seen from above, so
                    // they face +Y under Unity's front-face rule; resolution 4 gives 16 cells and
                    // 96 indices.
                    triangles[triangleIndex++] = a;
                    triangles[triangleIndex++] = c;
                    triangles[triangleIndex++] = b;

                    triangles[triangleIndex++] = b;
                    triangles[triangleIndex++] = c;
                    triangles[triangleIndex++] = d;
                }
            }
        }
    }
}
