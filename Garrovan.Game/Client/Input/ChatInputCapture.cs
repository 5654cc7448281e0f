namespace Garrovan.Game.Client.Input
{
    /// <summary>
    /// Set while an open UI layer takes the keyboard; LocalPlayerInputBridge then sends no movement.
    /// </summary>
    public static class ChatInputCapture
    {
        private static bool uiCaptured;

        public static bool IsCaptured => uiCaptured;

        public static void SetUiCaptured(bool captured)
        {
            uiCaptured = captured;
        }

        public static void Reset()
        {
            uiCaptured = false;
        }
    }
}
