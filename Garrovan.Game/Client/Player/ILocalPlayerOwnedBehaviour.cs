namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Marks the local player's components that LocalPlayerControlScope switches on and off together.
    /// </summary>
    public interface ILocalPlayerOwnedBehaviour
    {
    }
}
