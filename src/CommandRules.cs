/*
 * Checks a command's text value against a per-action range, lists the actions applied on the
 * player's owning client, and slows how fast a value is drawn down.
 */
namespace DevourControl;

internal static class CommandRules
{
    internal static bool TryValue(string action, string text, out float value)
    {
        value = 0;
        // Parsing uses the invariant culture, and NaN or infinite results are rejected before any
        // range check.
        if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || !float.IsFinite(value)) return false;
        return action switch
        {
            "health" => value is >= 1 and <= 100,
            "poison" or "uv" => value is >= 0 and <= 100,
            "speed" => value is >= 0.25f and <= 5f,
            "brightness" or "uvdamage" or "uvlength" => value is >= 0.1f and <= 10,
            "batteryLife" => value is >= 1 and <= 20,
            "light" or "boss" or "monsters" => value is 0 or 1,
            "heal" or "revive" or "knockout" or "battery" => value == 1,
            _ => false
        };
    }

    /// <summary>
    /// This is exactly the set of actions that GameActions.ApplyOwned handles.
    /// </summary>
    internal static bool IsOwned(string action) => action is "health" or "poison" or "uv" or "speed" or "light" or "heal" or "brightness" or "batteryLife" or "uvlength";
    /// <summary>
    /// Only a drop is scaled. Current 10, requested 4 and multiplier 2 give 10 - 6/2 = 7. An
    /// increase, a multiplier of 1 or less, or a non-finite input returns requested unchanged.
    /// </summary>
    internal static float ScaleConsumption(float current, float requested, float multiplier)
        => !float.IsFinite(current) || !float.IsFinite(requested) || !float.IsFinite(multiplier) || multiplier <= 1 || requested >= current ? requested : current - (current - requested) / Math.Clamp(multiplier, 1, 20);
}
