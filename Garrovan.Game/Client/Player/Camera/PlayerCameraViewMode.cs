/*
 * Chooses the camera view; ApplyViewMode treats every value except FirstPerson as third person.
 */
namespace Garrovan.Game.Client.Player.Camera
{
    public enum PlayerCameraViewMode
    {
        FirstPerson,
        ThirdPerson
    }
}
