/*
 * Lists the world types a selection may name; FromSelection maps "creaturetest" to exhibit,
 * returns listed names unchanged and returns null for anything else.
 */
namespace Cwo.Worlds;

public static class WorldTypes025
{
    public const string Normal = "normal";
    public const string Exhibit = "exhibit";
    static readonly string[] types = [Normal, Exhibit, "flat", "plotme", "backrooms", "poolrooms",
        "gallery", "matdebug"];

    public static string? FromSelection(string value) => value switch
    {
        "creaturetest" => Exhibit, _ when Array.IndexOf(types, value) < 0 => null, _ => value
    };
    /// <summary>
    /// Gives the position in the list, and throws for any unlisted name.
    /// </summary>
    internal static int Index(string type) => Array.IndexOf(types, type)
        is var index && index >= 0 ? index : throw new ArgumentOutOfRangeException(nameof(type));
}
