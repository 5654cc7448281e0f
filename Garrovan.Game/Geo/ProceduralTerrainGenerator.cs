using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garrovan.Game.Geo
{
    /// <summary>
    /// Deterministic client terrain. Heights depend only on the snapshot and the world position,
    /// so neighbouring regions share their edge values and every process builds the same world.
    /// Pure arithmetic with no engine calls: regions are generated on worker threads.
    /// Output is 0..1 over MinHeight..MaxHeight, indexed [z, x].
    /// </summary>
    public static class ProceduralTerrainGenerator
    {
        // Sixteen unit gradients, evenly spaced around the circle.
        private static readonly double[] GradientX = CreateGradients(Math.Cos);
        private static readonly double[] GradientZ = CreateGradients(Math.Sin);

        /// <summary>
        /// FNV-1a over the UTF-8 of "location\nversion"; string.GetHashCode differs per process.
        /// </summary>
        public static int StableSeed(string locationId, string version)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes((locationId ?? string.Empty) + "\n" + (version ?? string.Empty)))
                {
                    hash ^= b;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        /// <summary>
        /// Fills the whole manifest area into heights (square, 2^n+1), yielding every rowsPerFrame rows.
        /// </summary>
        public static IEnumerator Generate(float[,] heights, GeoManifest manifest, ProceduralTerrainProfile profile, int seed, int rowsPerFrame)
        {
            var snapshot = new TerrainGenerationSnapshot(manifest, profile, seed);
            int resolution = heights.GetLength(0);
            double plateau = PlateauHeight(snapshot);
            for (int z = 0; z < resolution; z++)
            {
                FillRow(heights, z, snapshot, plateau, snapshot.OriginX, snapshot.OriginZ, snapshot.WorldWidth, snapshot.WorldNorth);
                if (z % Math.Max(1, rowsPerFrame) == 0) yield return null;
            }
        }

        public static Task<float[,]> GenerateRegionAsync(
            TerrainGenerationSnapshot snapshot,
            int resolution,
            float originX,
            float originZ,
            float sizeX,
            float sizeZ,
            CancellationToken ct)
        {
            if (resolution < 2) throw new ArgumentOutOfRangeException(nameof(resolution));
            return Task.Run(() =>
            {
                var heights = new float[resolution, resolution];
                double plateau = PlateauHeight(snapshot);
                for (int z = 0; z < resolution; z++)
                {
                    ct.ThrowIfCancellationRequested();
                    FillRow(heights, z, snapshot, plateau, originX, originZ, sizeX, sizeZ);
                }
                return heights;
            }, ct);
        }

        private static void FillRow(float[,] heights, int row, in TerrainGenerationSnapshot s, double plateau,
            double originX, double originZ, double sizeX, double sizeZ)
        {
            int resolution = heights.GetLength(0);
            double z = originZ + sizeZ * row / (resolution - 1);
            for (int column = 0; column < resolution; column++)
            {
                double x = originX + sizeX * column / (resolution - 1);
                heights[row, column] = (float)Height(s, x, z, plateau);
            }
        }

        /// <summary>The spawn plateau sits at the natural height of the spawn, never below 0.3 (dry land).</summary>
        private static double PlateauHeight(in TerrainGenerationSnapshot s) => Math.Max(0.3, BaseHeight(s, s.SpawnX, s.SpawnZ));

        private static double Height(in TerrainGenerationSnapshot s, double x, double z, double plateau)
        {
            double h = BaseHeight(s, x, z);

            // Flat within the plateau radius, blending back to the natural height at the blend radius.
            double dx = x - s.SpawnX, dz = z - s.SpawnZ;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance < s.SpawnBlendRadius)
            {
                double t = distance <= s.SpawnPlateauRadius
                    ? 0.0
                    : Smooth((distance - s.SpawnPlateauRadius) / (s.SpawnBlendRadius - s.SpawnPlateauRadius));
                h = plateau + (h - plateau) * t;
            }

            // The land sinks to the lowest height toward the world edges (and stays there outside).
            if (s.EdgeFalloff > 0f)
            {
                double edge = Math.Min(Math.Min(x - s.OriginX, s.OriginX + s.WorldWidth - x),
                                       Math.Min(z - s.OriginZ, s.OriginZ + s.WorldNorth - z));
                h *= Smooth(edge / (s.EdgeFalloff * Math.Min(s.WorldWidth, s.WorldNorth)));
            }

            return h < 0.0 ? 0.0 : h > 1.0 ? 1.0 : h;
        }

        private static double BaseHeight(in TerrainGenerationSnapshot s, double x, double z)
        {
            // Domain warp bends the coordinates so features do not line up with the noise grid.
            double warpScale = s.ContinentScale * 4.0;
            double wx = x + s.DomainWarpMeters * Noise(s.Seed ^ 0x51ED27, x * warpScale, z * warpScale);
            double wz = z + s.DomainWarpMeters * Noise(s.Seed ^ 0x2C6FE9, x * warpScale, z * warpScale);

            double continent = 0.5 + 0.5 * Fbm(s, s.Seed, wx * s.ContinentScale, wz * s.ContinentScale, Math.Min(3, s.Octaves));
            double hills = Fbm(s, s.Seed + 101, wx * s.HillScale, wz * s.HillScale, s.Octaves);
            // Mountains rise as sharp ridges where the hill noise crosses zero.
            double ridge = 1.0 - Math.Abs(hills);
            double detail = Noise(s.Seed + 303, x * s.DetailScale, z * s.DetailScale);

            double h = 0.12 + 0.45 * continent + 0.12 * hills * continent +
                       s.MountainAmount * 0.4 * ridge * ridge * continent * continent + 0.015 * detail;

            // Soft terraces: each of 24 bands keeps its slope at the band centre and flattens at the edges.
            if (s.TerraceAmount > 0f)
            {
                double k = h * 24.0;
                double band = Math.Floor(k);
                double terraced = (band + Smooth(k - band)) / 24.0;
                h += (terraced - h) * s.TerraceAmount;
            }
            return h;
        }

        private static double Fbm(in TerrainGenerationSnapshot s, int seed, double x, double z, int octaves)
        {
            double sum = 0.0, amplitude = 1.0, total = 0.0, frequency = 1.0;
            for (int octave = 0; octave < octaves; octave++)
            {
                sum += amplitude * Noise(seed + octave * 7919, x * frequency, z * frequency);
                total += amplitude;
                amplitude *= s.Persistence;
                frequency *= s.Lacunarity;
            }
            return total > 0.0 ? sum / total : 0.0;
        }

        /// <summary>Gradient noise in about -1..1.</summary>
        private static double Noise(int seed, double x, double z)
        {
            double fx = Math.Floor(x), fz = Math.Floor(z);
            int ix = (int)(long)fx, iz = (int)(long)fz;
            double tx = x - fx, tz = z - fz;
            double u = tx * tx * tx * (tx * (tx * 6.0 - 15.0) + 10.0);
            double v = tz * tz * tz * (tz * (tz * 6.0 - 15.0) + 10.0);
            double a = Gradient(seed, ix, iz, tx, tz);
            double b = Gradient(seed, ix + 1, iz, tx - 1.0, tz);
            double c = Gradient(seed, ix, iz + 1, tx, tz - 1.0);
            double d = Gradient(seed, ix + 1, iz + 1, tx - 1.0, tz - 1.0);
            return (a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v) * 1.4142135623730951;
        }

        private static double Gradient(int seed, int ix, int iz, double x, double z)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u ^ (uint)ix * 0x85EBCA77u ^ (uint)iz * 0xC2B2AE3Du;
                h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
                int index = (int)(h & 15);
                return GradientX[index] * x + GradientZ[index] * z;
            }
        }

        private static double[] CreateGradients(Func<double, double> axis)
        {
            var values = new double[16];
            for (int i = 0; i < 16; i++) values[i] = axis(i * Math.PI / 8.0);
            return values;
        }

        private static double Smooth(double t)
        {
            t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
