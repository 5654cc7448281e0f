// Stands in for the game's server: the installed map of first_haven that the maps content channel
// delivers (the package format of stubs/alteren_network/map.c): heights and terrain classes of the
// same ground as the legacy geo package (GeoWorld) over the world square [0, 2048 m] on x and z, the
// legacy package's sea level as one water body, and a few world objects near the spawn.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Garrovan.Game.Geo;

namespace AlterenServer;

public static class MapPackage
{
    public const float EdgeMeters = 2048f;
    public const float SeaLevelMeters = GeoWorld.MinHeight + (GeoWorld.MaxHeight - GeoWorld.MinHeight) * 0.24f;
    /// <summary>The one water body: at sea level and without bounds, so it covers all ground below that.</summary>
    public const ulong WaterBodyId = 1;
    public static readonly long WaterSurfaceMillimeters = (long)Math.Round(SeaLevelMeters * 1000f);
    /// <summary>Samples a side, 4 m apart.</summary>
    private const int Samples = 513;
    private const float PartitionMeters = 256f;

    /// <summary>World objects: id, definition, x and z in metres.</summary>
    public static readonly (ulong Id, ulong Definition, float X, float Z)[] Objects =
    {
        (1, 2001, 12f, 18f), (2, 2001, 40f, 6f), (3, 2002, 25f, 45f), (4, 2001, 70f, 30f),
        (5, 2002, 55f, 80f), (6, 2003, 90f, 12f), (7, 2001, 8f, 95f), (8, 2003, 600f, 600f),
    };

    /// <summary>Generated once per process: the files by path.</summary>
    private static readonly Lazy<Dictionary<string, byte[]>> Files = new(Build);

    /// <summary>The package's world_checksum: the SHA-256 of its height grid.</summary>
    public static string WorldChecksum => Sha256(Files.Value["height.i32"]);

    /// <summary>Writes the package files into the directory.</summary>
    public static void Write(string directory)
    {
        foreach (var (path, bytes) in Files.Value) File.WriteAllBytes(Path.Combine(directory, path), bytes);
    }

    private static Dictionary<string, byte[]> Build()
    {
        float[,] ground = ProceduralTerrainGenerator.GenerateRegionAsync(GeoWorld.Terrain, Samples, 0f, 0f, EdgeMeters, EdgeMeters, CancellationToken.None).Result;
        var millimeters = new int[Samples, Samples];
        for (int z = 0; z < Samples; z++)
            for (int x = 0; x < Samples; x++)
                millimeters[z, x] = (int)Math.Round((GeoWorld.MinHeight + (GeoWorld.MaxHeight - GeoWorld.MinHeight) * ground[z, x]) * 1000f);
        var heights = new byte[Samples * Samples * 4];
        var classes = new byte[Samples * Samples];
        const int step = (int)(EdgeMeters * 1000f) / (Samples - 1);
        for (int z = 0; z < Samples; z++)
        {
            for (int x = 0; x < Samples; x++)
            {
                int i = z * Samples + x;
                BinaryPrimitives.WriteInt32LittleEndian(heights.AsSpan(i * 4), millimeters[z, x]);
                // Rock (surface 1) where the ground rises more than 1 in 2 towards the next sample, else grass (0).
                int rise = Math.Max(Math.Abs(millimeters[z, Math.Min(x + 1, Samples - 1)] - millimeters[z, x]), Math.Abs(millimeters[Math.Min(z + 1, Samples - 1), x] - millimeters[z, x]));
                classes[i] = (byte)(rise * 2 > step ? 1 : 0);
            }
        }
        byte[] water = JsonSerializer.SerializeToUtf8Bytes(new
        {
            bodies = new[] { new { id = WaterBodyId, surface_y_mm = WaterSurfaceMillimeters, fresh = false, flow_x_milli = 0, flow_z_milli = 0 } },
        });
        byte[] objects = JsonSerializer.SerializeToUtf8Bytes(new
        {
            objects = Objects.Select(o => new
            {
                id = o.Id, definition = o.Definition, x_mm = (long)(o.X * 1000f), z_mm = (long)(o.Z * 1000f), flags = 0,
                y_mm = (long)Math.Round(GeoWorld.GroundHeightMeters(o.X, o.Z) * 1000f),
            }),
        });
        var files = new Dictionary<string, byte[]>
        {
            ["height.i32"] = heights, ["terrain.u8"] = classes, ["water.json"] = water, ["objects.json"] = objects,
        };
        var entries = new[]
        {
            Entry("height.i32", "height", heights, Samples), Entry("terrain.u8", "terrain_class", classes, Samples),
            Entry("water.json", "water", water, 0), Entry("objects.json", "world_objects", objects, 0),
        };
        files["map_package.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            contract_version = 4,
            world_revision = 1,
            world_checksum = Sha256(heights),
            package_checksum = Sha256(entries.SelectMany(e => JsonSerializer.SerializeToUtf8Bytes(e)).ToArray()),
            generator_build = "alteren-server-stand-in",
            world_min_y_mm = (long)(GeoWorld.MinHeight * 1000f),
            world_max_y_mm = (long)(GeoWorld.MaxHeight * 1000f),
            world_edge_mm = (long)(EdgeMeters * 1000f),
            partition_edge_mm = (long)(PartitionMeters * 1000f),
            files = entries,
        });
        return files;
    }

    private static Dictionary<string, object> Entry(string path, string kind, byte[] bytes, int samples)
    {
        var entry = new Dictionary<string, object> { ["path"] = path, ["kind"] = kind, ["encoding"] = "raw", ["bytes"] = bytes.LongLength, ["sha256"] = Sha256(bytes) };
        if (samples > 0) entry["samples"] = samples;
        return entry;
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
