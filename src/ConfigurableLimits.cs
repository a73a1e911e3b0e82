/*
 * Scales the local player's flashlight and UV light from per-character baselines, and scales
 * battery drain. Harmony patches drive it: Awake captures the unscaled values keyed by native
 * pointer, Detached drops them, and both Update and the volumetric light's LateUpdate call Tick to
 * reapply the Brightness and UVLength multipliers. Restore writes the baselines back to the last
 * tuned character. The battery patch swaps the drain amount only for the length of one UpdateValue
 * call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Opsive.UltimateCharacterController.Traits;
using VolumetricLights;

namespace DevourControl;

internal static class LightingTuning
{
    /// <summary>
    /// When set, the battery Prefix leaves every UpdateValue call unscaled.
    /// </summary>
    internal static bool ManualBatteryWrite;

    /// <summary>
    /// Unscaled light values per character, keyed by native pointer; the first capture for a
    /// pointer is kept until Forget removes it.
    /// </summary>
    static readonly Dictionary<nint, Baseline> originals = new();
    /// <summary>
    /// Beam intensity recorded after beam setup; Tick multiplies this for the non-frying beam.
    /// </summary>
    static readonly Dictionary<nint, float> beamBases = new();
    /// <summary>
    /// Last character Tick tuned, and the only one Restore resets.
    /// </summary>
    static NolanBehaviour? applied;

    /// <summary>
    /// Characters without a spot light, or already captured, are skipped, so a later call never
    /// replaces the unscaled values with tuned ones.
    /// </summary>
    internal static void Capture(NolanBehaviour p)
    {
        if (p && p.flashlightSpot && !originals.ContainsKey(p.Pointer))
            originals[p.Pointer] = new(p, p.flashlightSpot.intensity, p.fryFlashlightIntensity, p.flashlightBeamIntensityDefault,
                p.flashlightBeamIntensityHd, p.fryBeamIntensityInside, p.fryFlashlightRange, p.m_raycastDistance, p.m_focusRaycastDistance);
    }

    internal static void Forget(NolanBehaviour p)
    {
        originals.Remove(p.Pointer);
        beamBases.Remove(p.Pointer);
    }

    /// <summary>
    /// Puts the unscaled beam intensities back before beam setup, so setup runs on baselines rather
    /// than on values Tick already multiplied, which would scale the beam base twice.
    /// </summary>
    internal static void BeforeSetup(NolanBehaviour p)
    {
        if (!originals.TryGetValue(p.Pointer, out var old)) return;
        p.flashlightBeamIntensityDefault = old.Beam;
        p.flashlightBeamIntensityHd = old.BeamHd;
    }

    internal static void AfterSetup(NolanBehaviour p)
    {
        // Tick reapplies at once for the owner, so the rebuilt beam is not shown unscaled until
        // the next frame.
        beamBases[p.Pointer] = p.flashlightBeamIntensityCurrent;
        if (GameActions.Attached(p) && p.entity.IsOwner) Tick();
    }

    /// <summary>
    /// Does nothing unless the local player is attached, has a spot light and has a captured
    /// baseline.
    /// </summary>
    internal static void Tick()
    {
        var p = GameActions.Local;
        if (!GameActions.Attached(p) || !p.flashlightSpot || !originals.TryGetValue(p.Pointer, out var o)) return;
        applied = p;
        if (!beamBases.ContainsKey(p.Pointer)) beamBases[p.Pointer] = p.flashlightBeamIntensityCurrent;
        // Multipliers are clamped to 0.1–10; with Brightness 3 and a captured spot of 2, the
        // initial and live spot intensity become 6.
        var scale = Mathf.Clamp(Plugin.Brightness.Value, .1f, 10f);
        p.initialFlashlightIntensity = o.Spot * scale;
        p.fryFlashlightIntensity = o.UV * scale;
        p.flashlightBeamIntensityDefault = o.Beam * scale;
        p.flashlightBeamIntensityHd = o.BeamHd * scale;
        p.fryBeamIntensityInside = o.Inside * scale;
        var length = Mathf.Clamp(Plugin.UVLength.Value, .1f, 10f);
        p.fryFlashlightRange = o.Range * length;
        p.m_raycastDistance = o.Ray * length;
        p.m_focusRaycastDistance = o.Focus * length;
        // Configured fields are still written while flickering, but the live lights are left alone
        // so the flicker keeps control of them.
        if (p.flashlightFlickerActive) return;
        var frying = p.IsFrying();
        // Frying switches the spot to the UV baseline and stretches its range; outside frying the
        // spot range is not touched.
        p.flashlightSpot.intensity = (frying ? o.UV : o.Spot) * scale;
        if (frying) p.flashlightSpot.range = o.Range * length;
        if (p.volumetricLightBeam)
        {
            p.volumetricLightBeam.intensity = (frying ? o.Inside : beamBases[p.Pointer]) * scale;
            if (frying) p.volumetricLightBeam.range = o.Range * length;
        }
    }

    /// <summary>
    /// Status text for the UI; without a baseline for the local player it returns a fixed message
    /// instead.
    /// </summary>
    internal static string Describe()
    {
        var p = GameActions.Local;
        return p != null && originals.TryGetValue(p.Pointer, out var o) ?
            $"亮度 {Plugin.Brightness.Value:0.##}x：光源 {p.flashlightSpot.intensity:0.##} / 原始 {o.Spot:0.##}；UV 射线 {p.m_focusRaycastDistance:0.##}" :
            "灯光基准未捕获，请重新进入关卡";
    }

    /// <summary>
    /// Picks UV or normal baselines from the current frying state, resets ranges to the game's own
    /// initial and default ranges, and clears applied so a second call does nothing.
    /// </summary>
    internal static void Restore()
    {
        var p = applied;
        if (p != null && p && originals.TryGetValue(p.Pointer, out var o))
        {
            p.initialFlashlightIntensity = o.Spot;
            p.fryFlashlightIntensity = o.UV;
            p.flashlightBeamIntensityDefault = o.Beam;
            p.flashlightBeamIntensityHd = o.BeamHd;
            p.fryBeamIntensityInside = o.Inside;
            p.fryFlashlightRange = o.Range;
            p.m_raycastDistance = o.Ray;
            p.m_focusRaycastDistance = o.Focus;
            if (p.flashlightSpot)
            {
                p.flashlightSpot.intensity = p.IsFrying() ? o.UV : o.Spot;
                p.flashlightSpot.range = p.IsFrying() ? o.Range : p.initialFlashlightRange;
            }
            if (p.volumetricLightBeam)
            {
                p.volumetricLightBeam.intensity = p.IsFrying() ? o.Inside : o.Beam;
                p.volumetricLightBeam.range = p.flashlightBeamRangeDefault;
            }
        }
        applied = null;
    }

    sealed record Baseline(NolanBehaviour Player, float Spot, float UV, float Beam, float BeamHd, float Inside, float Range, float Ray, float Focus);
}

[HarmonyPatch(typeof(NolanBehaviour), nameof(NolanBehaviour.Awake))]
static class LightBaselinePatch
{
    /// <summary>
    /// Very high priority puts the capture ahead of other Awake prefixes.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    static void Prefix(NolanBehaviour __instance) => LightingTuning.Capture(__instance);
}

[HarmonyPatch(typeof(NolanBehaviour), nameof(NolanBehaviour.Detached))]
static class LightDetachedPatch
{
    static void Postfix(NolanBehaviour __instance) => LightingTuning.Forget(__instance);
}

[HarmonyPatch(typeof(NolanBehaviour), nameof(NolanBehaviour.Update))]
static class CharacterLightPatch
{
    static void Postfix(NolanBehaviour __instance)
    {
        // Only the owned, attached character is tuned each frame.
        if (GameActions.Attached(__instance) && __instance.entity.IsOwner) LightingTuning.Tick();
    }
}

[HarmonyPatch(typeof(VolumetricLights.VolumetricLight), nameof(VolumetricLights.VolumetricLight.LateUpdate))]
static class RenderLightPatch
{
    static void Prefix(VolumetricLights.VolumetricLight __instance)
    {
        var p = GameActions.Local;
        // Reapplies just before the local player's volumetric light updates, so it renders with
        // tuned values even if they changed after Update.
        if (p != null && p.volumetricLightComponent && p.volumetricLightComponent.Pointer == __instance.Pointer) LightingTuning.Tick();
    }
}

[HarmonyPatch(typeof(Opsive.UltimateCharacterController.Traits.Attribute), nameof(Opsive.UltimateCharacterController.Traits.Attribute.UpdateValue))]
static class BatteryConsumptionPatch
{
    /// <summary>
    /// Caps the diagnostic log at the first eight drain calls.
    /// </summary>
    static int logged;

    /// <summary>
    /// While the game drains the local player's battery, the step runs with the drain scaled by the battery-life
    /// multiplier, and the original amount waits in __state for the Finalizer. Recharge, the plug-in's own writes
    /// and every other attribute leave __state non-finite, so nothing is written back.
    /// </summary>
    internal static void Prefix(Opsive.UltimateCharacterController.Traits.Attribute __instance, out float __state)
    {
        __state = float.NaN;
        var p = GameActions.Local;
        // Only a negative auto-update amount on the local player's battery counts as drain; zero,
        // recharge and NaN all fail the check.
        if (LightingTuning.ManualBatteryWrite || p == null || __instance != p.batteryAttribute || !(__instance.m_AutoUpdateAmount < 0f)) return;
        __state = __instance.m_AutoUpdateAmount;
        var current = __instance.Value;
        // The step becomes ScaleConsumption's target minus the current value; if it maps 50→49 to
        // 50→49.5, the step used is -0.5.
        __instance.m_AutoUpdateAmount = CommandRules.ScaleConsumption(current, current + __state, Plugin.BatteryLife.Value) - current;
        if (logged++ < 8) Plugin.Logger.LogInfo($"Battery hook: drain {__state:0.###} -> {__instance.m_AutoUpdateAmount:0.###}, life={Plugin.BatteryLife.Value}");
    }

    /// <summary>
    /// Runs even when UpdateValue throws, so the stored amount is always put back and scaling never
    /// compounds across calls; the exception passes through unchanged.
    /// </summary>
    internal static Exception? Finalizer(Opsive.UltimateCharacterController.Traits.Attribute __instance, float __state, Exception? __exception)
    {
        if (float.IsFinite(__state)) __instance.m_AutoUpdateAmount = __state;
        return __exception;
    }
}
