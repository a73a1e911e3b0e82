/*
 * Freezes bosses and other monsters while this client is the host, and puts them back when that
 * stops. Refresh first releases saved entries that are no longer wanted or valid, then captures
 * every matching owned creature. Capture records the creature's enabled states, pose, running
 * behavior trees and animator speeds, then pauses or zeroes them. LateUpdate pins each frozen
 * creature to its captured pose. Restore puts the recorded states back. All of these share one
 * dictionary keyed by the controller's instance ID. Losing host status releases everything and
 * clears both flags.
 */
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using Opsive.UltimateCharacterController.Character;
using Photon.Bolt;

namespace DevourControl;

internal sealed class FreezeController
{
    /// <summary>
    /// Bosses and Monsters are read by Refresh to choose which kinds to freeze. RestoreAll resets
    /// both to false.
    /// </summary>
    internal bool Bosses;
    internal bool Monsters;
    internal int Count => saved.Count;
    internal void Refresh()
    {
        // Without host status nothing stays frozen, so all entries are restored and the flags are
        // cleared.
        if (!GameActions.Host) { RestoreAll(); return; }
        // The entries are copied first because removing from the dictionary while enumerating it
        // would throw. An entry is released when its kind is switched off, its objects are
        // destroyed, or this client no longer owns the entity.
        foreach (var pair in saved.ToArray())
            if (!(pair.Value.Boss ? Bosses : Monsters) || pair.Value.Controller == null || pair.Value.Entity == null || !pair.Value.Entity.IsOwner) { Restore(pair.Value); saved.Remove(pair.Key); }
        if (Bosses)
            foreach (var z in UnityEngine.Object.FindObjectsOfType<SurvivalAzazelBehaviour>())
                Capture(z, z.entity, z.locomotion, true);
        if (Monsters)
        {
            foreach (var z in UnityEngine.Object.FindObjectsOfType<SurvivalDemonBehaviour>())
                Capture(z, z.entity, z.locomotion, false);
            foreach (var z in UnityEngine.Object.FindObjectsOfType<BoarBehaviour>())
                Capture(z, z.entity, z.GetComponent<UltimateCharacterLocomotion>(), false);
            foreach (var z in UnityEngine.Object.FindObjectsOfType<SpiderBehaviour>())
                Capture(z, z.entity, z.GetComponent<UltimateCharacterLocomotion>(), false);
            foreach (var z in UnityEngine.Object.FindObjectsOfType<GhostBehaviour>())
                Capture(z, z.entity, z.GetComponent<UltimateCharacterLocomotion>(), false);
            foreach (var z in UnityEngine.Object.FindObjectsOfType<CorpseBehaviour>())
                Capture(z, z.entity, z.GetComponent<UltimateCharacterLocomotion>(), false);
            foreach (var z in UnityEngine.Object.FindObjectsOfType<CrowBehaviour>())
                Capture(z, z.entity, z.GetComponent<UltimateCharacterLocomotion>(), false);
        }
    }
    private void Capture(UnityEngine.MonoBehaviour controller, BoltEntity entity, UltimateCharacterLocomotion locomotion, bool boss)
    {
        // Already-saved controllers are skipped. Capturing one again would record its frozen state
        // (disabled, speed 0) as the state to restore.
        if (controller == null || entity == null || !entity.IsAttached || !entity.IsOwner || saved.ContainsKey(controller.GetInstanceID())) return;
        var item = new Saved
        {
            Controller = controller,
            Entity = entity,
            Locomotion = locomotion,
            ControllerEnabled = controller.enabled,
            LocomotionEnabled = locomotion != null && locomotion.enabled,
            Position = controller.transform.position,
            Rotation = controller.transform.rotation,
            Boss = boss
        };
        saved.Add(controller.GetInstanceID(), item);
        // Only trees that are running and not already paused are recorded, so Restore re-enables
        // just the trees this code stopped.
        foreach (var behavior in controller.GetComponentsInChildren<Behavior>())
            if (behavior.ExecutionStatus == TaskStatus.Running && !behavior.isPaused)
            {
                item.Paused.Add(behavior);
                behavior.DisableBehavior(true);
            }
        foreach (var animator in controller.GetComponentsInChildren<UnityEngine.Animator>())
        {
            // The original speed is saved before it is zeroed, so Restore can put it back.
            item.Animators.Add((animator, animator.speed));
            animator.speed = 0;
        }
        if (locomotion != null) locomotion.enabled = false;
        controller.enabled = false;
    }
    internal void LateUpdate()
    {
        if (!GameActions.Host) { RestoreAll(); return; }
        // Each call moves every still-attached, still-owned frozen controller back to the position
        // and rotation captured when it was frozen.
        foreach (var item in saved.Values)
            if (item.Controller != null && item.Entity != null && item.Entity.IsAttached && item.Entity.IsOwner)
                item.Controller.transform.SetPositionAndRotation(item.Position, item.Rotation);
    }
    private static void Restore(Saved s)
    {
        // A destroyed controller compares equal to null in Unity, so nothing is restored for it.
        if (!s.Controller) return;
        foreach (var (animator, speed) in s.Animators)
            if (animator) animator.speed = speed;
        // The implicit bool check also skips a locomotion component that has been destroyed after
        // capture.
        if (s.Locomotion != null && s.Locomotion) s.Locomotion.enabled = s.LocomotionEnabled;
        s.Controller.enabled = s.ControllerEnabled;
        foreach (var behavior in s.Paused)
            if (behavior) behavior.EnableBehavior();
    }
    internal void RestoreAll()
    {
        foreach (var item in saved.Values)
            try { Restore(item); } catch (Exception error) { Plugin.Logger.LogWarning("Freeze restore: " + error.Message); }
        saved.Clear();
        Bosses = Monsters = false;
    }
    private readonly Dictionary<int, Saved> saved = new();
    private sealed class Saved
    {
        public UnityEngine.MonoBehaviour Controller;
        public BoltEntity Entity;
        public UltimateCharacterLocomotion Locomotion;
        public bool ControllerEnabled, LocomotionEnabled, Boss;
        public UnityEngine.Vector3 Position;
        public UnityEngine.Quaternion Rotation;
        public readonly List<Behavior> Paused = new();
        public readonly List<(UnityEngine.Animator Animator, float Speed)> Animators = new();
    }
}
