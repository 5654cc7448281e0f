/*
 * Tests the geo manifest validator and the on-disk geo cache without starting the engine.
 * ValidJson validates with no messages, and each theory case swaps one fragment of it and expects
 * exactly the listed messages, in order. The cache tests use a fresh temporary root per test
 * instance, which Dispose deletes. They check that bytes are written and read back only when their
 * length and SHA-256 match the descriptor, and that cache paths always resolve under
 * root/location/version/hash.
 */
using System.Security.Cryptography;
using System.Text;
using Garrovan.Game.Geo;
using UnityEngine;

namespace Garrovan.Tests.Parts;

public sealed class GeoManifestAndCacheTests : IDisposable
{
    /// <summary>
    /// Has the form of a SHA-256 hex digest, 64 lowercase hex characters, but matches none of the
    /// test bytes, so it also serves as the wrong hash in the refusal test.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private readonly string root = Path.Combine(Path.GetTempPath(), "garrovan-geo-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Builds one files entry with a 10-byte size; the doubled braces are literal braces in the
    /// interpolated string.
    /// </summary>
    private static string File(string name) => $"{{\"path\":\"{name}.bin\",\"sha256\":\"{Hash}\",\"bytes\":10}}";

    private static readonly string ValidJson =
        "{\"schema_version\":\"1.2\",\"location_id\":\"vale\",\"version\":\"7\"," +
        "\"coordinate_system\":{\"id\":\"garrovan_world_v1\",\"horizontal_x\":\"east\",\"horizontal_y\":\"north\",\"vertical\":\"up\"}," +
        "\"origin\":[0,0],\"size_meters\":[1024,512],\"height_resolution\":[513,257],\"water_level\":2.5," +
        $"\"files\":{{\"heightmap\":{File("h")},\"surface\":{File("s")},\"surface_catalog\":{File("c")},\"terrain\":{File("t")}}}}}";

    // The loader parses the manifest with JsonUtility and then validates it against the requested location.
    private static IReadOnlyList<string> Validate(string json, string location = "vale") =>
        GeoManifestValidator.Validate(JsonUtility.FromJson<GeoManifest>(json), location);

    [Theory]
    [InlineData("\"schema_version\":\"1.2\"", "\"schema_version\":\"2.0\"", "Unsupported schema_version: 2.0")]
    [InlineData("\"vertical\":\"up\"", "\"vertical\":\"down\"", "Unsupported coordinate system.")]
    [InlineData("\"size_meters\":[1024,512]", "\"size_meters\":[1024,0]", "size_meters is invalid.")]
    [InlineData("\"height_resolution\":[513,257]", "\"height_resolution\":[513]", "height_resolution is invalid.")]
    [InlineData(",\"terrain\":{\"path\":\"t.bin\",\"sha256\":\"" + Hash + "\",\"bytes\":10}", "", "files.terrain is required.")]
    [InlineData("\"path\":\"s.bin\",\"sha256\":\"" + Hash + "\"", "\"path\":\"s.bin\",\"sha256\":\"abc\"", "files.surface.sha256 is invalid.")]
    [InlineData("\"path\":\"h.bin\",\"sha256\":\"" + Hash + "\",\"bytes\":10", "\"path\":\"\",\"sha256\":\"" + Hash + "\",\"bytes\":0", "files.heightmap.path is required.|files.heightmap.bytes must be positive.")]
    public void Each_manifest_problem_is_reported(string valid, string broken, string expected)
    {
        // A case may expect several messages joined by '|': in the heightmap case, the empty path
        // and the zero byte count are both reported, in that order.
        Assert.Equal(expected.Split('|'), Validate(ValidJson.Replace(valid, broken)));
    }

    [Fact]
    public void Location_is_checked_only_when_a_location_is_requested()
    {
        // "other" differs from the manifest's "vale"; a null location skips the location check,
        // and a null manifest yields one message of its own.
        Assert.Equal(new[] { "location_id does not match request." }, Validate(ValidJson, "other"));
        Assert.Empty(Validate(ValidJson, null));
        Assert.Equal(new[] { "Manifest is null." }, GeoManifestValidator.Validate(null));
    }

    [Fact]
    public async Task The_cache_returns_verified_bytes_and_drops_a_damaged_entry()
    {
        var bytes = Encoding.UTF8.GetBytes("height data");
        // The descriptor is built from the real bytes: a length of 11 and the uppercase hex of
        // their SHA-256.
        var file = new FileDescriptor { path = "tiles/h.png", bytes = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        var cache = new GeoCacheStore(root);

        await cache.WriteVerifiedAsync("vale", "7", file, bytes, default);
        Assert.Equal(bytes, await cache.TryReadVerifiedAsync("vale", "7", file, default));

        var path = cache.GetPath("vale", "7", file.path, file.sha256);
        // One character is changed and the length is kept, so only the hash check can notice it;
        // the read returns null and deletes the damaged file.
        System.IO.File.WriteAllBytes(path, Encoding.UTF8.GetBytes("height dat!"));
        Assert.Null(await cache.TryReadVerifiedAsync("vale", "7", file, default));
        Assert.False(System.IO.File.Exists(path));
    }

    [Fact]
    public async Task The_cache_refuses_bytes_that_do_not_match_the_descriptor()
    {
        var bytes = Encoding.UTF8.GetBytes("surface");
        var cache = new GeoCacheStore(root);
        var wrongHash = new FileDescriptor { path = "s.bin", bytes = bytes.Length, sha256 = Hash };
        var wrongLength = new FileDescriptor { path = "s.bin", bytes = 3, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };

        // Both writes fail before anything reaches disk, so the cache root is never created.
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.WriteVerifiedAsync("vale", "7", wrongHash, bytes, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.WriteVerifiedAsync("vale", "7", wrongLength, bytes, default));
        Assert.False(Directory.Exists(root));
    }

    /// <summary>
    /// The cases are traversal in the relative path, ".." as the location, a slash in the version,
    /// a string that is not a hash, and a 64-character hash containing one non-hex letter; each
    /// must throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("vale", "7", "a/../../outside.bin", Hash)]
    [InlineData("..", "7", "h.bin", Hash)]
    [InlineData("vale", "a/b", "h.bin", Hash)]
    [InlineData("vale", "7", "h.bin", "not-a-hash")]
    [InlineData("vale", "7", "h.bin", "g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
    public void Cache_paths_cannot_leave_the_cache_or_use_a_bad_hash(string location, string version, string relative, string sha256)
    {
        Assert.Throws<ArgumentException>(() => new GeoCacheStore(root).GetPath(location, version, relative, sha256));
    }

    [Fact]
    public void Cache_paths_keep_rooted_input_inside_the_hash_folder()
    {
        // The leading slash and the backslash stay inside the hash folder, and the uppercase hash
        // maps to the same lowercase folder, giving root/vale/7/<hash>/tiles/h.png.
        var path = new GeoCacheStore(root).GetPath("vale", "7", "/tiles\\h.png", Hash.ToUpperInvariant());
        Assert.Equal(Path.Combine(root, "vale", "7", Hash, "tiles", "h.png"), path);
    }

    public void Dispose()
    {
        // Deleted recursively; the root exists only if a test wrote to it.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }
}
