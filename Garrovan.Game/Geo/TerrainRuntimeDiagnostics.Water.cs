/*
 * Appends the water lines of the runtime diagnostics report: first the water system's state, then
 * a probe at the player's position that sets the system's sample beside the native map's. If the
 * water system or the player is missing, the output ends with a single line. Numbers use invariant
 * culture with two decimals, so the report reads the same under any locale.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Garrovan.Game.Geo
{
    public static partial class TerrainRuntimeDiagnostics
    {
        /// <summary>
        /// The water system's state, and the water under the player as the system and the native
        /// map see it.
        /// </summary>
        static void AppendWaterProbe(StringBuilder sb)
        {
            var water = WorldWaterSystem.Instance;
            if (water == null)
            {
                sb.AppendLine("water=missing");
                return;
            }

            sb.Append("water ready=").Append(water.IsReady)
                .Append(" seaLevel=").Append(water.SeaLevel.ToString("F2", CultureInfo.InvariantCulture))
                .Append(" chunks=").Append(water.ActiveChunkCount)
                .Append(" provider=").Append(water.SurfaceProvider != null ? water.SurfaceProvider.GetType().Name : "none")
                .AppendLine();

            // The player comes from any GeoTerrainLoader found in the scene. If there is none, or
            // it has no Player set, the probe is skipped.
            var loader = Object.FindAnyObjectByType<GeoTerrainLoader>();
            var player = loader != null ? loader.Player : null;
            if (player == null)
            {
                sb.AppendLine("water_probe=player_missing");
                return;
            }

            var position = player.position;
            if (water.TrySampleWater(position, out var sample))
                sb.Append("water_probe level=").Append(sample.BaseLevel.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" kind=").Append(sample.Kind)
                    .Append(" body=").Append(sample.BodyId)
                    .Append(" underwater=").Append(water.IsUnderwater(position));
            else
                sb.Append("water_probe=dry");
            // Runs only while the native map is mounted and appends to the same probe line. The
            // native map is sampled by x and z only. Its height arrives in millimetres and /1000f
            // turns it into metres, e.g. 12340 becomes "12.34".
            if (NativeInstalledMap.IsMounted)
                sb.Append(NativeInstalledMap.TrySampleWater(position.x, position.z, out var native)
                    ? " native=" + (native.SurfaceYMillimeters / 1000f).ToString("F2", CultureInfo.InvariantCulture) + " flags=" + native.Flags
                    : " native=dry");
            sb.AppendLine();
        }
    }
}
