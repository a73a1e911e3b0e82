/*
 * Wraps beam setup so the baselines are restored before it and its result recorded after, with
 * priorities placing both hooks outermost.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DevourControl;

[HarmonyPatch(typeof(NolanBehaviour), nameof(NolanBehaviour.SetupFlashlightBeam))]
static class LightSetupPatch
{
    [HarmonyPriority(Priority.VeryHigh)]
    static void Prefix(NolanBehaviour __instance) => LightingTuning.BeforeSetup(__instance);

    [HarmonyPriority(Priority.Last)]
    static void Postfix(NolanBehaviour __instance) => LightingTuning.AfterSetup(__instance);
}
