/*
 * Snapshots the WaterProfile on every request; a null profile, or a null snapshot, yields false.
 */
namespace Garrovan.Game.Geo
{
    public sealed class ProfileWaterDefinitionSource : IWaterDefinitionSource
    {
        private readonly WaterProfile profile;

        public ProfileWaterDefinitionSource(WaterProfile profile)
        {
            this.profile = profile;
        }

        public bool TryGetDefinition(out WaterDefinitionSnapshot definition)
        {
            definition = profile != null ? profile.CreateSnapshot() : null;
            return definition != null;
        }
    }
}
