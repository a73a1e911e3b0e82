/*
 * Each Tick outlines every other attached player, cyan normally and orange while crawling, and
 * keeps a snapshot of each outline's earlier mode, colour, width, enabled flag and material
 * distance, keyed by instance ID. Before outlining, it restores and drops entries whose player
 * detached, became the owner or left the player list. Turning the setting off restores every
 * entry, and outlines this class added itself are destroyed instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using HarmonyLib;
using UnityEngine;

namespace DevourControl;
sealed class TeammateHighlight {
    /// <summary>
    /// An entry is written only the first time a player is seen, so later ticks never overwrite the
    /// original snapshot with the highlight values.
    /// </summary>
    readonly Dictionary<int, Saved> saved = [];

    internal void Tick() {
        if (!Plugin.HighlightTeammates.Value) { Restore(); return; }
        // ToArray copies the entries so they can be removed from the dictionary inside the loop.
        foreach (var (id, s) in saved.ToArray())
            if (!GameActions.Attached(s.Player) || s.Player.entity.IsOwner
                || !GameActions.Players.Any(p => p && p.GetInstanceID() == id)) {
                RestoreOne(s); saved.Remove(id);
            }
        foreach (var p in GameActions.Players) {
            if (!GameActions.Attached(p) || p.entity.IsOwner) continue;
            int id = p.GetInstanceID();
            if (!saved.TryGetValue(id, out var s)) {
                var outline = p.outline ? p.outline : p.GetComponent<Outline>();
                // Remembering that the outline was added makes RestoreOne destroy it rather than
                // reset it.
                bool added = !outline;
                if (added) outline = p.gameObject.AddComponent<Outline>();
                if (!outline) continue;
                bool wasEnabled = outline.enabled;
                if (!outline.IsSetup()) outline.Setup();
                var material = outline.outlineFillMaterial;
                float distance = material && material.HasProperty(DistanceId) ? material.GetFloat(DistanceId) : -1f;
                s = new(p, outline, added, wasEnabled, outline.OutlineMode, outline.OutlineColor, outline.OutlineWidth, material, distance);
                saved[id] = s;
            }
            if (!s.Outline) continue;
            s.Outline.OutlineMode = Outline.Mode.OutlineAll;
            s.Outline.OutlineColor = p.IsCrawling() ? new Color(1f, .35f, .15f) : new Color(.15f, .9f, 1f);
            s.Outline.OutlineWidth = 2.5f;
            if (s.Material && s.Distance >= 0f) s.Material.SetFloat(DistanceId, 150f);
            s.Outline.enabled = true;
        }
    }

    static readonly int DistanceId = Shader.PropertyToID("_MaxVisDistance");

    sealed record Saved(NolanBehaviour Player, Outline Outline, bool Added,
                        bool Enabled, Outline.Mode Mode, Color Color, float Width, Material Material, float Distance);

    static void RestoreOne(Saved s) {
        if (!s.Outline) return;
        if (s.Added) UnityEngine.Object.Destroy(s.Outline);
        else {
            s.Outline.OutlineMode = s.Mode;
            s.Outline.OutlineColor = s.Color;
            s.Outline.OutlineWidth = s.Width;
            if (s.Material && s.Distance >= 0f) s.Material.SetFloat(DistanceId, s.Distance);
            s.Outline.enabled = s.Enabled;
        }
    }

    internal void Restore() {
        foreach (var s in saved.Values) {
            // A failing restore is logged and the remaining entries are still restored before the
            // whole map is cleared.
            try { RestoreOne(s); } catch (Exception e) { Plugin.Logger.LogWarning(e); }
        }
        saved.Clear();
    }
}
