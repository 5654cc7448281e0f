namespace Alteren.Game.Client
{
    /// <summary>
    /// What made the server place the local entity: activation of the character, a developer
    /// teleport, or an owner movement commit that reports a discontinuity.
    /// </summary>
    public enum AuthoritativeRelocationKind
    {
        CharacterActivation = 0,
        DeveloperTeleport = 1,
        MovementDiscontinuity = 2,
    }
}
