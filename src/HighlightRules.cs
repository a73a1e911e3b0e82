/*
 * Reports whether a prefab or object name is a ritual item. It strips "(Clone)" and a leading
 * "Survival", then matches case-insensitively.
 */
namespace DevourControl;

internal static class HighlightRules
{
    private static readonly HashSet<string> Ritual = new(StringComparer.OrdinalIgnoreCase)
    {
        "Goat","Rat","Pig","Egg","RitualBook","Doll","DollHead","Head","CleanHead"
    };

    internal static bool IsRitual(string prefab)
    {
        var name = (prefab ?? string.Empty).Replace("(Clone)", "").Trim();
        // Eight is the length of "Survival".
        if (name.StartsWith("Survival", StringComparison.OrdinalIgnoreCase)) name = name[8..];
        return Ritual.Contains(name);
    }
}
