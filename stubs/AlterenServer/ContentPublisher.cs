// Stands in for the game's server: the content-update channels served over HTTP. Each channel is a
// folder under <content>/content/ holding its files and a manifest.json that lists every file with
// its size and SHA-256 (the format the native content verifier reads,
// stubs/alteren_network/content.c); a file's URL is its path relative to the manifest.
using System.Security.Cryptography;
using System.Text.Json;
using Garrovan.Game.Geo;

namespace AlterenServer;

public static class ContentPublisher
{
    public const string ResourcesChannel = "resources";
    public const string MapsChannel = "maps";
    public const string LocationId = GeoWorld.LocationId;

    /// <summary>
    /// The surface presentation bundle: an asset bundle of the engine stand-in holding the registry
    /// the game ships in its Resources (copied beside this program with the game's files).
    /// </summary>
    private static string SurfaceBundle() =>
        "{\"assets\":{\"SurfacePresentationRegistry\":" +
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", SurfacePresentationRegistryProvider.ResourcePath + ".json")) + "}}";

    public static string ResourcesDirectory(string contentDirectory) => Path.Combine(contentDirectory, "content", ResourcesChannel);

    public static string MapDirectory(string contentDirectory) => Path.Combine(contentDirectory, "content", MapsChannel, LocationId);

    /// <summary>
    /// Writes the channels' files (the resources channel's bundle only when the folder has none, so
    /// an edited bundle is published as it stands) and their manifests into the content folder;
    /// returns the resources channel's manifest version.
    /// </summary>
    public static string Publish(string contentDirectory)
    {
        string resources = ResourcesDirectory(contentDirectory);
        Directory.CreateDirectory(resources);
        string bundle = Path.Combine(resources, "pack-surfaces.bundle");
        if (!File.Exists(bundle)) File.WriteAllText(bundle, SurfaceBundle());
        string version = WriteManifest(resources, ResourcesChannel);
        string map = MapDirectory(contentDirectory);
        Directory.CreateDirectory(map);
        MapPackage.Write(map);
        WriteManifest(map, MapsChannel);
        return version;
    }

    /// <summary>
    /// Lists every file of the folder but the manifest itself. The version is taken from that list,
    /// so a changed file gives the channel a new version, which is returned.
    /// </summary>
    public static string WriteManifest(string directory, string channel)
    {
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(directory, file).Replace('\\', '/'))
            .Where(path => path != "manifest.json")
            .Order(StringComparer.Ordinal)
            .Select(path =>
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(directory, path));
                return new { path, bytes = bytes.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
            })
            .ToList();
        string version = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(files)))[..12];
        File.WriteAllBytes(Path.Combine(directory, "manifest.json"),
            JsonSerializer.SerializeToUtf8Bytes(new { schema_version = 1, channel, version, files }));
        return version;
    }
}
