/*
 * Applies a host-only multiplier to UV combat. Apply checks the value and stores it, and the patch
 * divides the wait duration before each OnUpdate and multiplies it back afterwards. For example,
 * with a multiplier of 2 a duration of 10 is 5 during the update and 10 again after it.
 */
using System;
using HarmonyLib;
using BehaviorDesigner.Runtime.Tasks;

namespace DevourControl;

static class UVDamageTuning {
    internal static void Apply(float multiplier) {
        GameActions.RequireHost();
        if (!CommandRules.TryValue("uvdamage", multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture), out _))
            throw new InvalidOperationException("UV 伤害倍率超出范围。");
        Plugin.UVDamage.Value = multiplier;
        Plugin.Logger.LogInfo($"UV combat progress multiplier={multiplier}; host-authoritative");
    }
}

[HarmonyPatch(typeof(PlayersFocusingMeWait), nameof(PlayersFocusingMeWait.OnUpdate))]
static class UVCombatPatch {
    static int logged;
    internal static void Prefix(PlayersFocusingMeWait __instance, out float __state) {
        // A state of 1 means nothing was changed, which covers non-hosts and infinite durations.
        __state = 1f;
        if (!GameActions.Host || !float.IsFinite(__instance.waitDuration)) return;
        // A setting of 20 is clamped to 10, and 0.01 is raised to 0.1.
        float multiplier = Math.Clamp(Plugin.UVDamage.Value, .1f, 10f);
        __state = multiplier;
        __instance.waitDuration /= multiplier;
    }

    /// <summary>
    /// A Harmony finalizer also runs when OnUpdate throws, so the duration is still restored, and
    /// the exception is passed on unchanged.
    /// </summary>
    internal static Exception Finalizer(PlayersFocusingMeWait __instance, float __state, Exception __exception) {
        if (__state > 0f && __state is not 1f) {
            __instance.waitDuration *= __state;
            // Only the first eight adjustments are logged.
            if (logged++ < 8) Plugin.Logger.LogInfo(
                $"UV combat hook: {__instance.waitTime?.Name}, multiplier={__state}, remaining={__instance.waitDuration:0.###}");
        }
        return __exception;
    }
}
