namespace Garrovan.Game.UI.Navigation
{
    /// <summary>
    /// How an open layer affects the rest of the game; the router combines the flags of every open
    /// layer.
    /// </summary>
    public readonly struct UiLayerOptions
    {
        public UiLayerOptions(
            bool blockGameplayInput,
            bool showCursor,
            bool exclusive,
            bool closeOnBack,
            bool pauseGame)
        {
            BlockGameplayInput = blockGameplayInput;
            ShowCursor = showCursor;
            Exclusive = exclusive;
            CloseOnBack = closeOnBack;
            PauseGame = pauseGame;
        }

        /// <summary>
        /// A full-screen menu: blocks play, frees the cursor, hides other layers, closes on back and
        /// pauses.
        /// </summary>
        public static UiLayerOptions FullscreenMenu => new UiLayerOptions(true, true, true, true, true);

        /// <summary>
        /// A window over play: blocks play, frees the cursor and closes on back; the game runs on.
        /// </summary>
        public static UiLayerOptions Window => new UiLayerOptions(true, true, false, true, false);

        public bool BlockGameplayInput { get; }
        public bool ShowCursor { get; }
        /// <summary>Opening it hides every open layer that is not exclusive itself.</summary>
        public bool Exclusive { get; }
        public bool CloseOnBack { get; }
        public bool PauseGame { get; }
    }
}
