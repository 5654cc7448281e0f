using Alteren.Protocol;
using AlterenServer;

namespace Garrovan.Tests.Content;

/// <summary>
/// The native content plan (stubs/alteren_network/content.c) over the server's published channels:
/// what a plan downloads, installs, deletes and records.
/// </summary>
public sealed class ContentPlanTests : IDisposable
{
    private readonly DirectoryInfo _work = Directory.CreateTempSubdirectory("content-plan-");
    private string Server => Path.Combine(_work.FullName, "server");
    private string Local => Path.Combine(_work.FullName, "local");
    private string Channel => ContentPublisher.ResourcesDirectory(Server);

    public ContentPlanTests() => ContentPublisher.Publish(Server);

    public void Dispose() => _work.Delete(true);

    [Fact]
    public void A_plan_downloads_only_what_differs_and_commit_records_the_installed_state()
    {
        Assert.Equal(1u, Update().DownloadCount);
        Assert.Equal(0u, Update().DownloadCount);

        File.WriteAllText(Path.Combine(Channel, "pack-surfaces.bundle"), "{\"assets\":{}}");
        File.WriteAllText(Path.Combine(Channel, "extra.bin"), "x");
        ContentPublisher.WriteManifest(Channel, "resources");
        var changed = Update();
        Assert.Equal((2u, 0u), (changed.DownloadCount, changed.DeleteCount));

        File.Delete(Path.Combine(Channel, "extra.bin"));
        ContentPublisher.WriteManifest(Channel, "resources");
        var shrunk = Update();
        Assert.Equal((0u, 1u, "extra.bin"), (shrunk.DownloadCount, shrunk.DeleteCount, shrunk.GetDeletePath(0)));
        Assert.False(File.Exists(Path.Combine(Local, "extra.bin")));
        Assert.Equal("{\"assets\":{}}", File.ReadAllText(Path.Combine(Local, "pack-surfaces.bundle")));
        Assert.Contains("\"version\":\"" + shrunk.Version + "\"", File.ReadAllText(Path.Combine(Local, "installed-state.json")));
    }

    [Fact]
    public void A_download_whose_hash_does_not_match_is_refused_and_nothing_is_committed()
    {
        using var plan = NativeContentCore.CreateUpdatePlan(File.ReadAllBytes(Path.Combine(Channel, "manifest.json")), "resources", Local, out _);
        string temp = Path.Combine(_work.FullName, "download.tmp");
        File.WriteAllText(temp, new string('?', (int)plan.GetDownload(0).Bytes));

        Assert.Throws<InvalidOperationException>(() => plan.InstallDownload(0, temp));
        Assert.Throws<InvalidOperationException>(() => plan.Commit());
        Assert.False(File.Exists(Path.Combine(Local, "pack-surfaces.bundle")));
        Assert.False(File.Exists(Path.Combine(Local, "installed-state.json")));
    }

    /// <summary>One update of the local resources channel from the server's files, committed.</summary>
    private NativeContentUpdatePlan Update()
    {
        var plan = NativeContentCore.CreateUpdatePlan(File.ReadAllBytes(Path.Combine(Channel, "manifest.json")), "resources", Local, out _);
        for (uint d = 0; d < plan.DownloadCount; d++)
        {
            string temp = Path.Combine(_work.FullName, "download.tmp");
            File.Copy(Path.Combine(Channel, plan.GetDownload(d).Path), temp, true);
            plan.InstallDownload(d, temp);
        }
        plan.Commit();
        return plan;
    }
}
