using Garrovan.Game.Client.Application.UI;
using Garrovan.Game.Client.World.Ports;

namespace Garrovan.Game.Client.Input
{
    /// <summary>
    /// Decides which desktop input context is active from the world state and the UI state.
    /// </summary>
    public static class DesktopInputContextState
    {
        private static IUiInputState uiState;
        private static IWorldLifecyclePort worldState;

        /// <summary>
        /// Out of the world: LoginRegister. In the world the console wins over settings, settings
        /// over any other open or blocking layer (Menu); with none of them it is Gameplay.
        /// </summary>
        public static DesktopInputContext Current
        {
            get
            {
                if (worldState == null || !worldState.IsInWorld) return DesktopInputContext.LoginRegister;
                if (uiState == null) return DesktopInputContext.Gameplay;
                if (uiState.IsConsoleOpen) return DesktopInputContext.Console;
                if (uiState.IsSettingsOpen) return DesktopInputContext.Settings;
                if (uiState.HasOpenLayers || uiState.IsGameplayInputBlocked) return DesktopInputContext.Menu;
                return DesktopInputContext.Gameplay;
            }
        }

        public static bool AllowsGameplayInput => Current == DesktopInputContext.Gameplay;

        public static void SetUiState(IUiInputState state)
        {
            uiState = state;
        }

        /// <summary>
        /// Clears the UI state only when it is still the one given, so a replaced owner cannot
        /// clear its successor.
        /// </summary>
        public static void ResetUiState(IUiInputState state)
        {
            if (ReferenceEquals(uiState, state)) uiState = null;
        }

        public static void SetWorldState(IWorldLifecyclePort state)
        {
            worldState = state;
        }
    }
}
