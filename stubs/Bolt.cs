// Stand-in for Photon Bolt: the host sets whether the network runs and on which side; entities, connections,
// prefabs, and events that print what they send and to whom instead of crossing a network.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Photon.Bolt
{
    public enum ReliabilityModes { Unreliable, ReliableOrdered }
    public enum GlobalTargets { Everyone, Others, OnlyServer, AllClients }

    public sealed class BoltConnection(string name) : Il2CppObjectBase
    {
        public override string ToString() => name;
    }

    public readonly record struct PrefabId(int Value);

    public readonly record struct NetworkId(ulong Value)
    {
        public override string ToString() => Value.ToString();
    }

    public sealed class BoltEntity : MonoBehaviour
    {
        static ulong nextId;
        public bool IsAttached { get; set; } = true;
        public bool IsOwner { get; set; } = true;
        public NetworkId NetworkId { get; } = new(Interlocked.Increment(ref nextId));
        /// <summary>The connection the entity came from; null where this side created it.</summary>
        public BoltConnection Source { get; set; }
        public override string ToString() => $"{name} #{NetworkId}";

        /// <summary>A destroyed entity detaches, and the behaviours beside it hear of it.</summary>
        public void OnDestroy()
        {
            if (!IsAttached) return;
            IsAttached = false;
            GetComponent<NolanBehaviour>()?.Detached();
        }
    }

    public static class BoltNetwork
    {
        public static bool IsRunning { get; set; }
        public static bool IsServer { get; set; }
        public static BoltConnection Server { get; set; }

        /// <summary>Creates an entity of the prefab, owned by this side, as a pickup named after the prefab.</summary>
        public static BoltEntity Instantiate(PrefabId prefab, Vector3 position, Quaternion rotation)
        {
            string name = BoltPrefabs.Name(prefab);
            if (!IsRunning || name == null) return null;
            // Builds a bare object with only a pickup and an entity instead of the prefab Bolt
            // registers for the id, and attaches nothing to a network.
            var item = new GameObject(name + "(Clone)");
            item.transform.SetPositionAndRotation(position, rotation);
            item.AddComponent<SurvivalInteractable>().prefabName = name;
            var entity = item.AddComponent<BoltEntity>();
            Engine.Print($"[Bolt] Instantiate {entity} at {position}");
            return entity;
        }
    }

    public abstract class BoltEvent
    {
        protected object target;
        /// <summary>The connection an incoming event came from.</summary>
        public BoltConnection RaisedBy { get; set; }

        public void Send()
        {
            var fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Select(p => $"{p.Name}={p.GetValue(this)}");
            Engine.Print($"[Bolt] {GetType().Name} -> {target}: {string.Join(", ", fields)}");
        }
    }

    public sealed class SystemChatMessageEvent : BoltEvent
    {
        public string StringKey { get; set; }
        public string Arguments { get; set; }
        /// <summary>
        /// The reliability mode is ignored here and in the other events, whereas Bolt uses it to
        /// choose how an event is delivered.
        /// </summary>
        public static SystemChatMessageEvent Create(BoltConnection connection, ReliabilityModes mode) => new() { target = connection };
    }

    public sealed class ReviveEvent : BoltEvent
    {
        public BoltEntity Player { get; set; }
        public BoltEntity Reviver { get; set; }
        public static ReviveEvent Create(GlobalTargets targets, ReliabilityModes mode) => new() { target = targets };
    }

    public sealed class KnockoutEvent : BoltEvent
    {
        public BoltEntity Player { get; set; }
        public bool UsingPoison { get; set; }
        public static KnockoutEvent Create(GlobalTargets targets, ReliabilityModes mode) => new() { target = targets };
    }

    public sealed class UseBatteryEvent : BoltEvent
    {
        public BoltEntity Player { get; set; }
        public static UseBatteryEvent Create(GlobalTargets targets, ReliabilityModes mode) => new() { target = targets };
    }

    /// <summary>The network prefabs of the game's items, one static property each.</summary>
    public static class BoltPrefabs
    {
        static PropertyInfo[] All => typeof(BoltPrefabs).GetProperties(BindingFlags.Public | BindingFlags.Static);
        internal static string Name(PrefabId id) => All.FirstOrDefault(p => (PrefabId)p.GetValue(null) == id)?.Name;

        public static PrefabId SurvivalFirstAid => new(1);
        public static PrefabId SurvivalBattery => new(2);
        public static PrefabId SurvivalGasoline => new(3);
        public static PrefabId SurvivalHay => new(4);
        public static PrefabId SurvivalFuse => new(5);
        public static PrefabId SurvivalBleach => new(6);
        public static PrefabId SurvivalRottenFood => new(7);
        public static PrefabId SurvivalMatchbox => new(8);
        public static PrefabId SurvivalCake => new(9);
        public static PrefabId SurvivalRose => new(10);
        public static PrefabId SurvivalCoin => new(11);
        public static PrefabId SurvivalBone => new(12);
        public static PrefabId SurvivalGoat => new(13);
        public static PrefabId SurvivalRat => new(14);
        public static PrefabId SurvivalPig => new(15);
        public static PrefabId SurvivalEgg => new(16);
        public static PrefabId SurvivalRitualBook => new(17);
        public static PrefabId SurvivalDoll => new(18);
        public static PrefabId SurvivalDollHead => new(19);
        public static PrefabId SurvivalHead => new(20);
        public static PrefabId SurvivalCleanHead => new(21);
        public static PrefabId SurvivalMusicBox => new(22);
        public static PrefabId SurvivalSpade => new(23);
    }
}
