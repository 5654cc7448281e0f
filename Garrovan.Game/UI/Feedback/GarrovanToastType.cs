namespace Garrovan.Game.UI.Feedback
{
    /// <summary>Colour of a toast; Info is the default.</summary>
    public enum GarrovanToastType
    {
        Info = 0,
        Success,
        Warning,
        Error,
    }
}
