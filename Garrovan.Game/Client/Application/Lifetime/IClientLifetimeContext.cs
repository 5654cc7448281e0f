namespace Garrovan.Game.Client.Application.Lifetime
{
    /// <summary>
    /// The ownership graph of client lifetime scopes:
    /// Application, AuthenticatedSession, WorldSession and Scene.
    /// </summary>
    public interface IClientLifetimeContext
    {
        ClientLifetimeScope Application { get; }
        ClientLifetimeScope AuthenticatedSession { get; }
        ClientLifetimeScope WorldSession { get; }
        ClientLifetimeScope Scene { get; }
    }
}
