using UnityEngine;

namespace Garrovan.Tests.Parts;

// Opens the engine stand-in's scene for one test, without the client's start-up hooks
// (the test assembly has none), and clears it afterwards.
public abstract class EngineScope : IDisposable
{
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "garrovan-parts-" + Guid.NewGuid().ToString("N"));

    protected void StartEngine()
    {
        EngineHost.Reset();
        EngineHost.Start(typeof(EngineScope).Assembly, DataPath, false);
    }

    public void Dispose()
    {
        EngineHost.Reset();
        if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
    }
}
