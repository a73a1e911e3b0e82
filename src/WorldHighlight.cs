/*
 * Draws colored outlines on enemies, ritual objects and items according to three config toggles,
 * and puts each touched outline back when its toggle goes off. Tick is the per-frame entry point.
 * It rebuilds the targets dictionary at most once a second, or sooner when the toggle set changes.
 * It then reverts saved outlines whose object dropped out and applies the highlight look to the
 * rest. The saved dictionary is keyed by instance ID and holds each outline's prior state, plus
 * whether the component was added here, so that Restore can undo or destroy it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DevourControl;

sealed class WorldHighlight
{
    static readonly int DistanceId = Shader.PropertyToID("_MaxVisDistance");
    readonly Dictionary<int, Target> targets = [];
    readonly Dictionary<int, Saved> saved = [];
    float nextScan;
    int previousMask;

    /// <summary>
    /// Packs the toggles into bits: 1 is enemies, 2 is ritual and 4 is items, so enemies plus items
    /// gives 5.
    /// </summary>
    static int Mask =>
        (Plugin.HighlightEnemies.Value ? 1 : 0) |
        (Plugin.HighlightRitual.Value ? 2 : 0) |
        (Plugin.HighlightItems.Value ? 4 : 0);

    internal void Tick()
    {
        var mask = Mask;
        if (mask == 0)
        {
            Restore();
            return;
        }

        // A changed mask forces an immediate rescan; otherwise the scene is searched again only
        // after the one-second deadline set below.
        if (mask != previousMask || Time.unscaledTime >= nextScan)
        {
            previousMask = mask;
            nextScan = Time.unscaledTime + 1f;
            targets.Clear();
            if ((mask & 6) != 0)
            {
                var interactables = UnityEngine.Object.FindObjectsOfType<SurvivalInteractable>();
                foreach (var item in interactables)
                {
                    // Items whose startingCarry is set are skipped.
                    if (item && !item.startingCarry)
                    {
                        var name = string.IsNullOrEmpty(item.prefabName) ? item.gameObject.name : item.prefabName;
                        // The prefab name, or the object name if that is empty, decides whether
                        // the item counts as ritual (2) or as a plain item (4).
                        Add(item.gameObject, HighlightRules.IsRitual(name) ? 2 : 4);
                    }
                }
            }
            if ((mask & 6) != 0)
                foreach (var goat in UnityEngine.Object.FindObjectsOfType<GoatBehaviour>())
                    if (goat)
                        Add(goat.gameObject, 2);
            foreach (var azazel in UnityEngine.Object.FindObjectsOfType<SurvivalAzazelBehaviour>())
                if (azazel)
                    Add(azazel.gameObject, 1);
            foreach (var demon in UnityEngine.Object.FindObjectsOfType<SurvivalDemonBehaviour>())
                if (demon)
                    Add(demon.gameObject, 1);
        }

        // Iterates over a copy so entries can be removed mid-loop. An outline is reverted if it
        // was destroyed, its object is no longer a target or is inactive, or its category's bit is
        // off.
        foreach (var entry in saved.ToArray())
        {
            if (!entry.Value.Outline || !targets.TryGetValue(entry.Key, out var current) ||
                !current.Object || !current.Object.activeInHierarchy || (mask & current.Category) == 0)
            {
                RestoreOne(entry.Value);
                saved.Remove(entry.Key);
            }
        }

        foreach (var entry in targets)
        {
            var target = entry.Value;
            if (!target.Object || !target.Object.activeInHierarchy || (mask & target.Category) == 0)
                continue;
            try
            {
                // Captures the outline's original values before the first change, so RestoreOne
                // can return them; a distance of -1 records that the material lacks the property.
                if (!saved.TryGetValue(entry.Key, out var state))
                {
                    var outline = target.Object.GetComponent<Outline>();
                    var add = !outline;
                    if (add)
                        outline = target.Object.AddComponent<Outline>();
                    if (!outline)
                        continue;
                    var enabled = outline.enabled;
                    // Setup runs before the fill material is read.
                    if (!outline.IsSetup())
                        outline.Setup();
                    var material = outline.outlineFillMaterial;
                    var distance = material && material.HasProperty(DistanceId) ? material.GetFloat(DistanceId) : -1f;
                    state = new Saved(outline, add, enabled, outline.OutlineMode, outline.OutlineColor, outline.OutlineWidth,
                        material, distance);
                    saved[entry.Key] = state;
                }

                state.Outline.OutlineMode = Outline.Mode.OutlineAll;
                state.Outline.OutlineColor = target.Category == 1
                    ? new Color(1f, 0.15f, 0.15f, 1f)
                    : target.Category == 2
                        ? new Color(1f, 0.8f, 0.1f, 1f)
                        : new Color(0.2f, 1f, 0.4f, 1f);
                state.Outline.OutlineWidth = 2.5f;
                // The visibility distance is raised to 150 only where an original value was
                // captured, so restoring never writes to a property that was absent.
                if (state.Material && state.Distance >= 0f)
                    state.Material.SetFloat(DistanceId, 150f);
                state.Outline.enabled = true;
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("World highlight: " + error.Message);
                // A zero deadline makes the next Tick rescan.
                nextScan = 0f;
            }
        }
    }

    void Add(GameObject obj, int category)
    {
        targets[obj.GetInstanceID()] = new Target(obj, category);
    }

    /// <summary>
    /// Outlines this class added are destroyed; pre-existing ones get their saved mode, color,
    /// width, distance and enabled flag back.
    /// </summary>
    static void RestoreOne(Saved state)
    {
        if (!state.Outline)
            return;
        if (state.Added)
        {
            UnityEngine.Object.Destroy(state.Outline);
        }
        else
        {
            state.Outline.OutlineMode = state.Mode;
            state.Outline.OutlineColor = state.Color;
            state.Outline.OutlineWidth = state.Width;
            if (state.Material && state.Distance >= 0f)
                state.Material.SetFloat(DistanceId, state.Distance);
            state.Outline.enabled = state.Enabled;
        }
    }

    /// <summary>
    /// Each entry is restored inside its own try, so one failure does not stop the rest. Resetting
    /// previousMask and nextScan makes the next enabled Tick rescan at once.
    /// </summary>
    internal void Restore()
    {
        foreach (var state in saved.Values)
            try
            {
                RestoreOne(state);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning(error.Message);
            }

        saved.Clear();
        targets.Clear();
        previousMask = 0;
        nextScan = 0f;
    }

    sealed record Target(GameObject Object, int Category);

    sealed record Saved(Outline Outline, bool Added, bool Enabled, Outline.Mode Mode, Color Color, float Width,
        Material Material, float Distance);
}
