namespace Garrovan.Game.Client.Building
{
    /// <summary>
    /// Hub: no placement in progress, the build windows may open. Placing: an object is chosen and
    /// waits to be confirmed or cancelled.
    /// </summary>
    public enum BuildMode
    {
        Hub,
        Placing,
    }
}
