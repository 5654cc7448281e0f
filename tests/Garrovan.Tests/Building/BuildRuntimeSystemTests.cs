/*
 * Drives the building system end to end through key presses and clicks: B opens the hub, an object
 * is chosen and then placed or cancelled, and the admin editor moves and removes what was placed.
 * Each test starts from the single engine frame the constructor runs. Placed objects are read back
 * from the controller's gateway, so the assertions check both the controller's mode and the
 * canvases that are actually shown.
 */
using Alteren.Protocol;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Client.Building;
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.World.Ports;
using TMPro;
using UnityEngine;

namespace Garrovan.Tests.Building;

/// <summary>
/// BuildRuntimeSystem as the composition creates it in GameScene, with the local player at (10, 2, 5)
/// looking along +X; keys and buttons as the player uses them.
/// </summary>
public sealed class BuildRuntimeSystemTests : EngineScope
{
    /// <summary>
    /// The constructor builds this once per test, and xUnit creates a new instance for every test
    /// method, so each test gets its own system and player.
    /// </summary>
    private readonly BuildRuntimeSystem build;

    public BuildRuntimeSystemTests()
    {
        // Started first, so the player and the system below are created in a running engine.
        StartEngine();
        var player = new GameObject("PlayerCapsule").transform;
        // Yaw 90 turns the player's forward from +Z to +X, which is why placed objects end up at a
        // larger x in the tests below.
        player.SetPositionAndRotation(new Vector3(10f, 2f, 5f), Quaternion.Euler(0f, 90f, 0f));
        build = BuildRuntimeSystem.EnsureCreated(new World(player));
        // One frame lets the newly created system run before the first key arrives.
        EngineHost.Frame(0.02f);
    }

    private IReadOnlyList<Transform> Placed => build.Controller.Gateway.PlacedObjects;

    [Fact]
    public void ChosenObjectIsPlacedInFrontOfThePlayer()
    {
        Run("key B press");
        Run("click Build_crate");
        Assert.Equal(BuildMode.Placing, build.Controller.Mode);
        Assert.False(Active("PlayerBuildCanvas"));
        Assert.Contains("Ящик", Find("PlacementInfo").GetComponent<TMP_Text>().text);

        Run("click ConfirmPlacement");

        var placed = Assert.Single(Placed);
        Assert.Equal(("crate", "LocalPlacedWorldObjects"), (placed.name, placed.parent.name));
        // The object lands 3 units ahead of the player: from x 10 along +X to x 13, with y and z
        // unchanged.
        Assert.True((placed.position - new Vector3(13f, 2f, 5f)).sqrMagnitude < 1e-6f);
        Assert.Equal(BuildMode.Hub, build.Controller.Mode);
        Assert.False(Active("BuildPlacementHudCanvas"));
    }

    [Fact]
    public void EscCancelsThePlacementNotOpeningThePauseMenuAndTheWindowsStayShutMeanwhile()
    {
        // In the world, where Esc over no open layer opens the pause menu.
        new GameObject("PauseMenu").AddComponent<PauseMenuController>();
        // A world state with no player is set, so that Esc with no layer open would reach the
        // pause menu.
        DesktopInputContextState.SetWorldState(new World(null));
        Run("key B press");
        Run("click Build_fence");
        // B and F8 are pressed again during placement to show that neither the build window nor
        // the admin editor opens over it.
        Run("key B press");
        Run("key F8 press");
        Assert.False(Active("PlayerBuildCanvas") || Active("AdminObjectEditorCanvas"));

        Run("key Escape press");

        Assert.Equal(BuildMode.Hub, build.Controller.Mode);
        Assert.Empty(Placed);
        Assert.False(Active("BuildPlacementHudCanvas") || PauseMenuController.IsOpen);
        // The world state is static, so it is cleared again for the tests that follow.
        DesktopInputContextState.SetWorldState(null);
    }

    [Fact]
    public void AdminEditorMovesAndRemovesThePlacedObject()
    {
        Run("key B press");
        Run("click Build_crate");
        // Enter confirms the placement just as the ConfirmPlacement button does, so the crate
        // stands at x 13.
        Run("key Enter press");

        Run("key F8 press");
        Assert.StartsWith("Выбран: crate", Find("SelectedObject").GetComponent<TMP_Text>().text);
        Run("click MoveXPlus");
        // One MoveXPlus click moves the crate by one unit, from 13 to 14, checked to 3 decimal
        // places.
        Assert.Equal(14f, Placed[0].position.x, 3);
        Run("click RemoveObject");

        Assert.Empty(Placed);
    }

    /// <summary>
    /// Single fails the test when no active object has the name, or when more than one does, so a
    /// hidden or duplicated panel is caught.
    /// </summary>
    private static GameObject Find(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == name && g.activeInHierarchy);

    /// <summary>
    /// Only objects active in the hierarchy count, so an inactive canvas reads as shut.
    /// </summary>
    private static bool Active(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().Any(g => g.name == name && g.activeInHierarchy);

    /// <summary>
    /// A fixed world port: it is always in a world with terrain loaded, readiness always succeeds,
    /// and its events ignore subscribers, so they never fire.
    /// </summary>
    private sealed class World(Transform player) : IRuntimeWorldApplicationPort, IWorldLifecyclePort
    {
        public Transform LocalPlayer => player;
        public bool IsInWorld => true;
        public event Action WorldReset { add { } remove { } }
        public event Action<CharacterReleased> CharacterReleased { add { } remove { } }
        public bool IsTerrainAvailable => true;
        public bool IsTerrainLoaded => true;
        public bool IsTerrainLoading => false;
        public event Action<string> TerrainStatusChanged { add { } remove { } }
        public event Action<float> TerrainProgressChanged { add { } remove { } }
        public event Action<string> TerrainDebugMessageAdded { add { } remove { } }
        public event Action TerrainLoadingCompleted { add { } remove { } }
        public event Action<string> TerrainLoadingFailed { add { } remove { } }
        public bool EnsureWorldReady(out string error) { error = null; return true; }
        public void ReloadTerrain() { }
    }
}
