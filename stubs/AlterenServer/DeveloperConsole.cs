// Stands in for the game's server: the developer console commands a client forwards to the zone.
using System.Globalization;
using System.Text;

namespace AlterenServer;

/// <summary>Runs one command line for the player's active character; null for an unknown command.</summary>
public static class DeveloperConsole
{
    private const int MaxOutputBytes = 900;

    public static string Execute(ZonePlayer player, string line)
    {
        string[] parts = line.Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var c = player.Character;
        string output = parts[0].ToLowerInvariant() switch
        {
            "whoami" => $"account={player.Account.Name} character={c.Name} id={c.Id} entity={player.EntityId} lease={c.LeaseEpoch}",
            "speed" => Speed(player, parts.Length > 1 ? parts[1] : null),
            "water" => Water(c.X, c.Z),
            "effect" => "effects: none active",
            "permissions" or "access" => $"permissions for {player.Account.Name}: developer (teleport, console, speed)",
            _ => null,
        };
        if (output == null || Encoding.UTF8.GetByteCount(output) <= MaxOutputBytes) return output;
        return Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(output), 0, MaxOutputBytes - 3).TrimEnd('\uFFFD') + "...";
    }

    private static string Speed(ZonePlayer player, string argument)
    {
        if (argument == "debug")
            return $"speed x{Number(player.SpeedFactor)} velocity=({player.VelocityX},{player.VelocityY},{player.VelocityZ}) mm/s grounded={player.Grounded} mode={player.Mode} sequence={player.LastSequence}";
        if (argument == "reset") player.SpeedFactor = 1.0;
        else if (argument != null)
        {
            if (!double.TryParse(argument.TrimStart('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double factor) || factor < 0.1 || factor > 20)
                return "speed: factor must be between 0.1 and 20";
            player.SpeedFactor = factor;
        }
        double horizontal = Math.Sqrt((double)player.VelocityX * player.VelocityX + (double)player.VelocityZ * player.VelocityZ) * player.SpeedFactor / 1000.0;
        return $"speed x{Number(player.SpeedFactor)} (moving {Number(horizontal)} m/s)";
    }

    /// <summary>The map's water body against the ground at x/z, as the map's water sampling has it: water where its surface stands above the ground.</summary>
    private static string Water(int x, int z)
    {
        int ground = ZoneWorld.GroundY(x, z);
        string at = $"at x={Meters(x)} z={Meters(z)} (ground y={Meters(ground)})";
        long depth = MapPackage.WaterSurfaceMillimeters - ground;
        return depth > 0 ? $"water: body {MapPackage.WaterBodyId} {at}, surface y={Meters(MapPackage.WaterSurfaceMillimeters)}, depth {Meters(depth)} m" : $"water: none {at}";
    }

    private static string Meters(long millimeters) => Number(millimeters / 1000.0);

    private static string Number(double value) => value.ToString("F2", CultureInfo.InvariantCulture);
}
