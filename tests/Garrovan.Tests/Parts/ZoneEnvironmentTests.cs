using Garrovan.Game.WorldEnvironment;
using UnityEngine;

namespace Garrovan.Tests.Parts;

public sealed class ZoneEnvironmentTests : EngineScope
{
    private static ZoneEnvironmentState Snapshot(ulong revision = 5)
    {
        var state = new ZoneEnvironmentState();
        state.Replace(revision, 100, new[]
        {
            new WaterBodyState { WaterBodyId = 1, LevelMeters = 2f, FlowSpeed = 0.5f, DefinitionId = null },
            new WaterBodyState { WaterBodyId = 2, LevelMeters = 9f },
        }, new WeatherState { Cloudiness = 0.4f });
        return state;
    }

    private static ZoneEnvironmentDeltaData Delta(ulong baseRevision, ulong revision, params WaterBodyDeltaData[] bodies) =>
        new ZoneEnvironmentDeltaData { BaseRevision = baseRevision, Revision = revision, ServerTick = 120, WaterBodies = bodies };

    [Fact]
    public void The_scene_component_mirrors_the_published_state_while_enabled()
    {
        StartEngine();
        var runtime = new GameObject("Environment").AddComponent<ZoneEnvironmentRuntime>();
        var first = Snapshot();
        ZoneEnvironmentHub.Publish(first);
        Assert.Same(first, runtime.State);

        runtime.gameObject.SetActive(false);
        ZoneEnvironmentHub.Publish(Snapshot(9));
        Assert.Same(first, runtime.State);
        runtime.gameObject.SetActive(true);
        Assert.Equal(9ul, runtime.State.Revision);
        ZoneEnvironmentHub.Publish(null);
        Assert.NotNull(runtime.State);
    }

    [Fact]
    public void A_delta_updates_only_the_fields_it_carries()
    {
        var state = Snapshot();
        var changed = new List<uint>();
        state.WaterBodyChanged += body => changed.Add(body.WaterBodyId);

        Assert.True(state.ApplyDelta(Delta(5, 6,
            new WaterBodyDeltaData { WaterBodyId = 1, TargetLevelMeters = 3f, Frozen = true },
            new WaterBodyDeltaData { WaterBodyId = 7, TargetLevelMeters = 1f })));

        Assert.True(state.TryGetWaterBody(1, out var body));
        Assert.Equal((3f, 0.5f, true, ""), (body.LevelMeters, body.FlowSpeed, body.Frozen, body.DefinitionId));
        Assert.False(state.TryGetWaterBody(7, out _));
        Assert.Equal(new uint[] { 1 }, changed);
        Assert.Equal((6ul, 120ul, 0.4f), (state.Revision, state.ServerTick, state.Weather.Cloudiness));
    }

    [Theory]
    [InlineData(5ul, 5ul)]
    [InlineData(5ul, 4ul)]
    [InlineData(4ul, 6ul)]
    public void Stale_or_foreign_deltas_are_refused(ulong baseRevision, ulong revision)
    {
        var state = Snapshot();
        Assert.False(state.ApplyDelta(Delta(baseRevision, revision, new WaterBodyDeltaData { WaterBodyId = 1, TargetLevelMeters = 8f })));
        Assert.Equal(2f, state.WaterBodies[1].LevelMeters);
        Assert.Equal(5ul, state.Revision);
    }

    [Fact]
    public void An_unrevisioned_delta_advances_the_revision_by_one()
    {
        var state = Snapshot(7);
        Assert.True(state.ApplyDelta(Delta(0, 0)));
        Assert.Equal(8ul, state.Revision);
    }

    [Fact]
    public void The_legacy_state_takes_no_deltas_and_a_snapshot_is_copied()
    {
        var legacy = ZoneEnvironmentState.FromLegacyManifest(4.5f);
        Assert.False(legacy.ApplyDelta(Delta(0, 1)));
        Assert.Equal(4.5f, legacy.WaterBodies[1].LevelMeters);

        var source = Snapshot();
        var copy = new ZoneEnvironmentState();
        copy.ReplaceFrom(source);
        source.ApplyDelta(Delta(5, 6, new WaterBodyDeltaData { WaterBodyId = 2, TargetLevelMeters = 1f }));
        Assert.Equal((9f, 5ul), (copy.WaterBodies[2].LevelMeters, copy.Revision));
        Assert.True(copy.HasAuthoritativeSnapshot);
    }

    [Fact]
    public void Replace_resets_missing_sections_and_skips_unusable_bodies()
    {
        var state = Snapshot();
        state.Replace(6, 0, new[] { null, new WaterBodyState { WaterBodyId = 0 }, new WaterBodyState { WaterBodyId = 3, LevelMeters = 1f }, new WaterBodyState { WaterBodyId = 3, LevelMeters = 2f } });
        Assert.Equal(new uint[] { 3 }, state.WaterBodies.Keys);
        Assert.Equal(2f, state.WaterBodies[3].LevelMeters);
        Assert.Equal(0f, state.Weather.Cloudiness);
    }
}
