/*
 * Checks how ContentUpdatePaths maps a channel name and a relative file path under the data
 * folder's GarrovanGame/Content directory. Blank channels fall back to "default", slashes become
 * underscores and surrounding spaces are trimmed. File paths are normalized so they stay inside
 * the channel folder, and any that would leave it make the call throw IOException.
 */
using Garrovan.Game.ContentUpdates;

namespace Garrovan.Tests.Parts;

public sealed class ContentPathTests : EngineScope
{
    public ContentPathTests() => StartEngine();

    private string Content => Path.Combine(DataPath, "GarrovanGame", "Content");

    [Theory]
    [InlineData("   ", "default")]
    [InlineData("a/b", "a_b")]
    [InlineData(" resources ", "resources")]
    public void Channel_names_are_sanitized(string channel, string folder)
    {
        Assert.Equal(Path.Combine(Content, folder), ContentUpdatePaths.ChannelRoot(channel));
    }

    [Theory]
    [InlineData("a/../../x.bin")]
    [InlineData("../resources2/x.bin")]
    public void Paths_that_leave_the_channel_root_are_refused(string relative)
    {
        Assert.Throws<IOException>(() => ContentUpdatePaths.FilePath("resources", relative));
    }

    [Theory]
    [InlineData("/x.bin", "x.bin")]
    [InlineData("a\\b.bin", "a/b.bin")]
    [InlineData("a/../b.bin", "b.bin")]
    public void Rooted_and_mixed_separator_paths_stay_inside(string relative, string expected)
    {
        Assert.Equal(Path.Combine(Content, "resources", expected.Replace('/', Path.DirectorySeparatorChar)), ContentUpdatePaths.FilePath("resources", relative));
    }
}
