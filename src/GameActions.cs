/*
 * Keeps a cached list of attached players and performs host actions on them. Host actions such as
 * revive, knockout and battery are sent to all clients as reliable ordered Bolt events. ApplyOwned
 * changes values only on the client that owns the player. Spawn places catalog items in a small
 * grid in front of a player. Failed preconditions throw InvalidOperationException with a message
 * for the caller.
 */
using Photon.Bolt;

namespace DevourControl;

internal static class GameActions
{
    /// <summary>
    /// This list changes only when Scan runs, so it can hold players that have since left. That is
    /// why each action checks Attached again.
    /// </summary>
    internal static NolanBehaviour[] Players = Array.Empty<NolanBehaviour>();

    /// <summary>
    /// Returns null when no cached player is attached and owned by this client.
    /// </summary>
    internal static NolanBehaviour Local => Players.FirstOrDefault(p => p && p.entity && p.entity.IsAttached && p.entity.IsOwner);
    internal static bool Host => BoltNetwork.IsRunning && BoltNetwork.IsServer;
    internal static bool Attached(NolanBehaviour p) => p && p.entity && p.entity.IsAttached;

    internal static void Scan() => Players = UnityEngine.Object.FindObjectsOfType<NolanBehaviour>().Where(Attached).ToArray();

    internal static string Name(NolanBehaviour p)
    {
        // Falls back to the Unity object name when the networked player name is empty.
        return string.IsNullOrEmpty(p.state.PlayerName) ? p.name : p.state.PlayerName;
    }

    internal static string Status(NolanBehaviour p)
    {
        return $"{(p.IsCrawling() ? "倒地" : p.IsBeingKnockedOut() ? "被抓 / 击倒中" : "站立")} | 毒 {p.state.Poison:0.##}";
    }

    /// <summary>
    /// Host actions also need an attached local player, because some of them, such as Revive, use
    /// Local.entity.
    /// </summary>
    internal static void RequireHost()
    {
        if (!Host || !Attached(Local)) throw new InvalidOperationException("需要进入游戏并成为房主。");
    }

    internal static void Revive(NolanBehaviour p)
    {
        RequireHost();
        if (!Attached(p)) throw new InvalidOperationException("玩家已离开。");
        // Only a crawling (downed) player can be revived.
        if (!p.IsCrawling()) throw new InvalidOperationException("目标未倒地；被抓过程中请先等待放下。");

        var e = ReviveEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
        e.Player = p.entity;
        e.Reviver = Local.entity;
        e.Send();
    }

    internal static void Knockout(NolanBehaviour p)
    {
        RequireHost();
        // A player who is already crawling or being knocked out cannot be knocked out again.
        if (!Attached(p) || p.IsCrawling() || p.IsBeingKnockedOut()) throw new InvalidOperationException("目标不可再次击倒。");

        var e = KnockoutEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
        e.Player = p.entity;
        e.UsingPoison = true;
        e.Send();
    }

    internal static void Battery(NolanBehaviour p)
    {
        RequireHost();
        if (!Attached(p)) throw new InvalidOperationException("玩家已离开。");
        var e = UseBatteryEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
        e.Player = p.entity;
        e.Send();
    }

    internal static void ApplyOwned(NolanBehaviour p, string action, float value)
    {
        // Ownership is checked first, so no action below runs on a player this client does not
        // own.
        if (!Attached(p) || !p.entity.IsOwner) throw new InvalidOperationException("数值必须由玩家所属客户端修改。");
        if (!float.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));

        switch (action)
        {
            case "heal":
                var health = p.GetComponent<Opsive.UltimateCharacterController.Traits.Health>();
                // Heals to the attribute's maximum and then clears poison.
                if (health && health.m_HealthAttribute != null) health.Heal(health.m_HealthAttribute.MaxValue);
                p.ResetPoison();
                break;
            case "health":
                var healthComponent = p.GetComponent<Opsive.UltimateCharacterController.Traits.Health>();
                if (!healthComponent || healthComponent.m_HealthAttribute == null) throw new InvalidOperationException("此角色没有 Health 属性；请使用复苏 / 倒地状态控制。");
                // The value is treated as a percent of the attribute's range. With min 0 and max
                // 200, a value of 50 gives 0.5 along the range, which is 100.
                healthComponent.m_HealthAttribute.Value = UnityEngine.Mathf.Lerp(healthComponent.m_HealthAttribute.MinValue, healthComponent.m_HealthAttribute.MaxValue, UnityEngine.Mathf.Clamp01(value / 100));
                break;
            case "poison":
                if (p.poisonAttribute == null) throw new InvalidOperationException("此角色没有中毒属性。");
                // A value of zero or less resets poison instead of writing the minimum.
                if (value <= 0) p.ResetPoison();
                else p.poisonAttribute.Value = UnityEngine.Mathf.Lerp(p.poisonAttribute.MinValue, p.poisonAttribute.MaxValue, UnityEngine.Mathf.Clamp01(value / 100));
                break;
            case "uv":
                if (p.batteryAttribute == null) throw new InvalidOperationException("此角色没有 UV 电量属性。");
                // The flag is raised only for this write and is lowered in finally, even if the
                // write throws.
                LightingTuning.ManualBatteryWrite = true;
                try { p.batteryAttribute.Value = UnityEngine.Mathf.Lerp(p.batteryAttribute.MinValue, p.batteryAttribute.MaxValue, UnityEngine.Mathf.Clamp01(value / 100)); }
                finally { LightingTuning.ManualBatteryWrite = false; }
                break;
            case "light":
                p.SetIsFlashlightActive(value > 0, false);
                break;
            case "speed":
                // This clamp matches the range CommandRules.TryValue already accepts for speed.
                Plugin.UI.SetSpeed(p, UnityEngine.Mathf.Clamp(value, 0.25f, 5f));
                break;
            case "uvlength":
                // uvlength, brightness and batteryLife write plugin settings instead of player
                // state. Only brightness is applied and logged at once, through LightingTuning.
                Plugin.UVLength.Value = value;
                break;
            case "brightness":
                Plugin.Brightness.Value = value;
                LightingTuning.Tick();
                Plugin.Logger.LogInfo(LightingTuning.Describe());
                break;
            case "batteryLife":
                Plugin.BatteryLife.Value = value;
                break;
            default:
                throw new InvalidOperationException("未知命令。");
        }
    }

    /// <summary>
    /// Each entry pairs a display name with the property name looked up on BoltPrefabs.
    /// </summary>
    internal static readonly (string Name, string Prefab)[] Items =
    {
        ("急救包","SurvivalFirstAid"),
        ("电池","SurvivalBattery"),("汽油","SurvivalGasoline"),("干草","SurvivalHay"),("保险丝","SurvivalFuse"),
        ("漂白剂","SurvivalBleach"),("腐烂食物","SurvivalRottenFood"),("火柴","SurvivalMatchbox"),
        ("蛋糕","SurvivalCake"),("玫瑰","SurvivalRose"),("硬币","SurvivalCoin"),
        ("骨头","SurvivalBone"),("山羊","SurvivalGoat"),("老鼠","SurvivalRat"),("猪","SurvivalPig"),("蛋","SurvivalEgg"),
        ("仪式书","SurvivalRitualBook"),("人偶","SurvivalDoll"),("人偶头","SurvivalDollHead"),("头颅","SurvivalHead"),
        ("干净头颅","SurvivalCleanHead"),("音乐盒","SurvivalMusicBox"),("铲子","SurvivalSpade")
    };

    internal static void Spawn(string prefab, int count, NolanBehaviour requester = null)
    {
        RequireHost();
        if (!UnityEngine.Object.FindObjectOfType<Survival>()) throw new InvalidOperationException("物品只能在实际关卡内生成。");
        // Only catalog names reach the reflection lookup below.
        if (!Items.Any(i => i.Prefab == prefab)) throw new InvalidOperationException("物品不在目录中。");
        // The PrefabId is read from the static BoltPrefabs property named by prefab. If the
        // property is missing, the call throws.
        var id = (PrefabId)(typeof(BoltPrefabs).GetProperty(prefab) ?? throw new InvalidOperationException("游戏版本缺少此物品。")).GetValue(null);
        var actor = requester ?? Local;
        if (!Attached(actor)) throw new InvalidOperationException("请求玩家已离开。");
        // The facing direction is flattened onto the horizontal plane, so a player looking up or
        // down still spawns items at ground level ahead.
        var forward = UnityEngine.Vector3.ProjectOnPlane(actor.transform.forward, UnityEngine.Vector3.up).normalized;
        var origin = actor.transform.position + forward * 1.5f + UnityEngine.Vector3.up * 0.5f;
        // Count is clamped to between 1 and 10.
        for (var index = 0; index < UnityEngine.Mathf.Clamp(count, 1, 10); index++)
        {
            // Items are laid out three per row, 0.45 apart. For index 4, the column is 4 % 3 = 1
            // and the row is 4 / 3 = 1, so the item is offset one step right and one step forward.
            var spot = origin + actor.transform.right * (index % 3) * 0.45f + forward * (index / 3) * 0.45f;
            // A failed instantiate throws, but items spawned before it remain.
            if (!BoltNetwork.Instantiate(id, spot, UnityEngine.Quaternion.identity)) throw new InvalidOperationException("当前地图没有加载此预制体。");
        }
    }
}
