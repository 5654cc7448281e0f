using UnityEngine;
using UnityPlayer;

namespace Garrovan.Tests;

/// <summary>
/// Opens the engine stand-in's scene for one test, without the client's start-up hooks (the test
/// assembly has none), and clears it afterwards; input reaches it through the host's commands.
/// </summary>
public abstract class EngineScope : IDisposable
{
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "garrovan-tests-" + Guid.NewGuid().ToString("N"));

    protected void StartEngine(bool mobile = false)
    {
        EngineHost.Reset();
        EngineHost.Start(typeof(EngineScope).Assembly, DataPath, mobile);
    }

    public virtual void Dispose()
    {
        EngineHost.Reset();
        if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
    }

    protected static string Run(string command) => HostCommands.Execute(command);

    /// <summary>Runs frames until the condition holds, at most the given seconds.</summary>
    protected static void Until(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "not reached in time");
            HostCommands.RunFrames(1);
            Thread.Sleep(2);
        }
    }
}
