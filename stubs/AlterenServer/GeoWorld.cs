// Stands in for the game's server: the legacy geo package of the one location, published as
// static files (manifest with sizes and SHA-256, heightmap PNG, surface map, surface catalog,
// terrain file) under <content>/geo/locations/<id>/, and the ground height of that world.
// The heights are the client's own procedural terrain (same generator, profile and seed), so
// the server and the client stand on the same ground.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garrovan.Game.Geo;

namespace AlterenServer;

public static class GeoWorld
{
    public const string LocationId = "first_haven";
    public const string Version = "1";
    public const float MinHeight = 0f;
    public const float MaxHeight = 256f;
    /// <summary>The world is 17 chunks of 256 m a side, centred on the spawn at x = z = 0.</summary>
    public const float WorldOrigin = -2176f;
    public const float WorldSize = 4352f;
    private const int HeightmapResolution = 257;

    private static readonly GeoManifest Manifest = new()
    {
        schema_version = "1.0",
        location_id = LocationId,
        zone_id = LocationId,
        display_name = "First Haven",
        version = Version,
        origin = new[] { WorldOrigin, WorldOrigin },
        size_meters = new[] { WorldSize, WorldSize },
        height_range = new[] { MinHeight, MaxHeight },
        default_spawn = new Spawn(),
    };

    internal static readonly TerrainGenerationSnapshot Terrain =
        new(Manifest, new ProceduralTerrainProfile(), ProceduralTerrainGenerator.StableSeed(LocationId, Version));

    /// <summary>
    /// Ground height in metres at world x (east), z (north): the first sample of a region of no
    /// extent at that point, which the generator computes there as in any region.
    /// </summary>
    public static float GroundHeightMeters(float x, float z) =>
        MinHeight + (MaxHeight - MinHeight) * ProceduralTerrainGenerator.GenerateRegionAsync(Terrain, 2, x, z, 0f, 0f, CancellationToken.None).Result[0, 0];

    /// <summary>Writes the package into contentDirectory/geo/locations/first_haven/.</summary>
    public static void Publish(string contentDirectory)
    {
        string directory = Path.Combine(contentDirectory, "geo", "locations", LocationId);
        Directory.CreateDirectory(directory);

        float[,] heights = ProceduralTerrainGenerator.GenerateRegionAsync(
            Terrain, HeightmapResolution, WorldOrigin, WorldOrigin, WorldSize, WorldSize, CancellationToken.None).Result;
        // PNG rows run north to south; the engine reads the bottom row (south) first.
        byte[] heightmap = GreyPng(HeightmapResolution, HeightmapResolution, (x, row) => (byte)Math.Round(heights[HeightmapResolution - 1 - row, x] * 255f));
        byte[] surface = GreyPng(16, 16, (_, _) => 0);
        byte[] catalog = Json(new
        {
            default_surface_id = 0,
            surfaces = new[] { Surface(0, "grass"), Surface(1, "rock") },
        });
        byte[] terrain = Json(new { location_id = LocationId, generator = "procedural", seed = Terrain.Seed });

        var files = new Dictionary<string, object>
        {
            ["heightmap"] = Write(directory, "heightmap.png", heightmap),
            ["surface"] = Write(directory, "surface.png", surface),
            ["surface_catalog"] = Write(directory, "surface_catalog.json", catalog),
            ["terrain"] = Write(directory, "terrain.json", terrain),
        };
        byte[] manifest = Json(new
        {
            schema_version = Manifest.schema_version,
            location_id = LocationId,
            zone_id = LocationId,
            display_name = Manifest.display_name,
            version = Version,
            coordinate_system = new
            {
                id = "garrovan_world_v1", space = "world", units = "meters",
                horizontal_x = "east", horizontal_y = "north", vertical = "up",
                position_mode = "absolute", position_anchor = "origin",
            },
            origin = Manifest.origin,
            size_meters = Manifest.size_meters,
            height_resolution = new[] { HeightmapResolution, HeightmapResolution },
            cell_size_meters = WorldSize / (HeightmapResolution - 1),
            height_range = Manifest.height_range,
            // x = east, y = north, z = elevation.
            default_spawn = new { x = 0f, y = 0f, z = GroundHeightMeters(0f, 0f) },
            water_level = MinHeight + (MaxHeight - MinHeight) * 0.24f,
            server_checksum = Sha256(terrain),
            files,
        });
        File.WriteAllBytes(Path.Combine(directory, "manifest.json"), manifest);
    }

    private static object Surface(int id, string key) => new
    {
        id, key, texture_key = key, footstep_set = key, vfx_set = "", track_type = "",
        walkable = true, swimmable = false, liquid = false, slippery = false,
        movement_multiplier = 1f, navigation_cost = 1f, friction = 1f, stamina_multiplier = 1f, noise_multiplier = 1f,
        water_depth = 0f, tags = Array.Empty<string>(),
    };

    private static object Write(string directory, string path, byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(directory, path), bytes);
        return new { path, sha256 = Sha256(bytes), bytes = bytes.LongLength };
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>8-bit greyscale PNG, pixel(x, row) with row 0 at the top.</summary>
    private static byte[] GreyPng(int width, int height, Func<int, int, byte> pixel)
    {
        var raw = new byte[(width + 1) * height];
        for (int row = 0; row < height; row++)
            for (int x = 0; x < width; x++)
                raw[row * (width + 1) + 1 + x] = pixel(x, row);
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // bit depth; colour type 0 (grey), default compression, filter and no interlace
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var buffer = new byte[12 + data.Length];
        WriteBigEndian(buffer, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
        data.CopyTo(buffer, 8);
        WriteBigEndian(buffer, 8 + data.Length, Crc32(buffer.AsSpan(4, 4 + data.Length)));
        png.Write(buffer);
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}
