namespace Garrovan.Game.UI.Feedback
{
    /// <summary>Interface sounds that GarrovanUiAudioService can play.</summary>
    public enum GarrovanUiSound
    {
        Hover,
        Click,
        Open,
        Close,
        Error,
        Equip,
        Unequip,
    }
}
