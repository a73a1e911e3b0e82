/*
 * Registers a BepInEx plugin that binds its settings, adds an overlay component and applies the
 * Harmony patches in this assembly. It then carries a small command protocol between mod peers
 * inside the game's system chat event. A client first sends a hello to the host. A positive result
 * opens a two-minute relay window, and during it the client's commands travel to the host as
 * requests. The host validates them and runs world commands itself, and it forwards player-value
 * commands to the owning client as execute messages. Each outgoing request has a random id that
 * stays pending until a result arrives or ten seconds pass, and Tick must run regularly to expire
 * pending and seen entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Horror;
using Il2CppInterop.Runtime;
using Photon.Bolt;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace DevourControl;

[BepInPlugin(Id, "DEVOUR Control", "0.5.2")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Also names the Harmony instance, so UnpatchSelf in Unload removes only patches applied under
    /// this id.
    /// </summary>
    public const string Id = "local.selrelia.devourcontrol";
    internal static ManualLogSource Logger = null!;
    internal static ConfigEntry<KeyCode> MenuKey = null!;
    internal static ConfigEntry<bool> HighlightTeammates = null!;
    internal static ConfigEntry<bool> HighlightEnemies = null!;
    internal static ConfigEntry<bool> HighlightRitual = null!;
    internal static ConfigEntry<bool> HighlightItems = null!;
    internal static ConfigEntry<bool> AllowHost = null!;
    internal static ConfigEntry<bool> AllowClientRequests = null!;
    internal static ConfigEntry<float> UVLength = null!;
    internal static ConfigEntry<float> Brightness = null!;
    internal static ConfigEntry<float> UVDamage = null!;
    internal static ConfigEntry<float> BatteryLife = null!;
    internal static Overlay UI = null!;
    private Harmony? harmony;

    public override void Load()
    {
        Logger = Log;
        MenuKey = Config.Bind("Menu", "ToggleKey", KeyCode.F8, "Menu toggle key; F9 is used by HighlightAllRitualItems.");
        AllowHost = Config.Bind("Multiplayer", "AllowHostCommands", true, "Allow the current lobby host to change your health, poison, UV, flashlight and movement using this mod. Enabled by default; can be disabled in the menu.");
        AllowClientRequests = Config.Bind("Multiplayer", "AllowClientRequests", true, "Host: execute mod clients' whitelisted spawn, freeze and player modification requests.");
        // BepInEx keeps the value inside the given range, so the multipliers here stay between 0.1
        // and 10.
        Brightness = Config.Bind("Flashlight", "BrightnessMultiplier", 1f, new ConfigDescription("Normal flashlight brightness multiplier.", new AcceptableValueRange<float>(.1f, 10f)));
        UVDamage = Config.Bind("Flashlight", "UVDamageMultiplier", 1f, new ConfigDescription("Host UV combat effectiveness multiplier: scales valid focusing progress toward stagger/kill.", new AcceptableValueRange<float>(.1f, 10f)));
        UVLength = Config.Bind("Flashlight", "UVLengthMultiplier", 1f, new ConfigDescription("UV range multiplier relative to game initialization baseline; no other mod required.", new AcceptableValueRange<float>(.1f, 10f)));
        BatteryLife = Config.Bind("Flashlight", "BatteryLifeMultiplier", 1f, new ConfigDescription("UV battery endurance multiplier. 2 = half the consumption. Does not multiply recharge.", new AcceptableValueRange<float>(1f, 20f)));
        HighlightTeammates = Config.Bind("Visuals", "HighlightTeammates", false, "Highlight remote teammates locally; cyan standing, orange downed.");
        HighlightEnemies = Config.Bind("Visuals", "HighlightEnemies", false, "Highlight bosses and enemies locally in red.");
        HighlightRitual = Config.Bind("Visuals", "HighlightRitual", false, "Highlight ritual sacrifices locally in gold.");
        HighlightItems = Config.Bind("Visuals", "HighlightItems", false, "Highlight other pickup items locally in green.");
        // Created before patching, because the chat patches can reach Plugin.UI as soon as they
        // are active.
        UI = AddComponent<Overlay>();
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"DEVOUR Control ready; menu={MenuKey.Value}, allow current host commands={AllowHost.Value}.");
    }

    public override bool Unload()
    {
        // Cleanup runs before the component is destroyed. Clearing UI afterwards makes the
        // null-conditional Notice calls do nothing.
        if (UI != null) { UI.Cleanup(); UnityEngine.Object.Destroy(UI); }
        harmony?.UnpatchSelf();
        UI = null!;
        return true;
    }
}

[HarmonyPatch(typeof(DevourInput), nameof(DevourInput.EnableGameplayInput))]
internal static class MenuInputPatch
{
    /// <summary>
    /// While the overlay is open, any call that would enable gameplay input becomes a disable, so
    /// typing in the menu does not drive the player.
    /// </summary>
    private static void Prefix(ref bool __0) { if (Overlay.Open) __0 = false; }
}

internal static class PeerCommands
{
    /// <summary>
    /// Marks chat events that belong to this protocol. Events using the V1 key are also kept out of
    /// the game's chat.
    /// </summary>
    internal const string Key = "__DEVOUR_CONTROL_V2__";
    /// <summary>
    /// Maps a request id to the connection expected to answer it, a deadline and a callback. Start
    /// caps it at 64 entries.
    /// </summary>
    private static readonly Dictionary<string, Pending> pending = new();
    /// <summary>
    /// Maps handled ids to the time they may be forgotten, which drops repeated messages.
    /// </summary>
    private static readonly Dictionary<string, float> seen = new();
    /// <summary>
    /// Keyed by connection pointer so the host can rate-limit each client's requests.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> lastRequest = new();
    private static float relayUntil;
    private static IntPtr serverPointer;

    /// <summary>
    /// The relay counts only while the current server connection is the same pointer that answered
    /// the hello, and only before relayUntil. A new host therefore needs a fresh handshake.
    /// </summary>
    internal static bool RelayReady => !GameActions.Host && BoltNetwork.Server != null &&
        BoltNetwork.Server.Pointer == serverPointer && Time.unscaledTime < relayUntil;
    internal static bool CanWorld => GameActions.Host || RelayReady;
    internal static bool CanControl(NolanBehaviour p) => p.entity.IsOwner || CanWorld;
    /// <summary>
    /// A player's Bolt network id, as text, identifies the target in every message.
    /// </summary>
    private static string Target(NolanBehaviour p) => p.entity.NetworkId.ToString();
    /// <summary>
    /// Invariant culture makes "0.5" parse the same on peers whose locale uses a comma.
    /// </summary>
    private static string Number(float value) => value.ToString(CultureInfo.InvariantCulture);

    private sealed record Pending(BoltConnection Expected, float Deadline, Action<bool, string> Complete);

    private static void Send(BoltConnection connection, string payload)
    {
        SystemChatMessageEvent e = SystemChatMessageEvent.Create(connection, ReliabilityModes.ReliableOrdered);
        e.StringKey = Key; e.Arguments = payload; e.Send();
    }

    /// <summary>
    /// Throws once 64 requests are outstanding. Otherwise it registers a new id with a ten-second
    /// deadline, measured in unscaled time so pausing or slow motion does not stretch it.
    /// </summary>
    private static string Start(BoltConnection connection, Action<bool, string> complete)
    {
        if (pending.Count >= 64) throw new InvalidOperationException("待处理请求过多，请稍后重试。");
        string id = Guid.NewGuid().ToString("N");
        pending.Add(id, new Pending(connection, Time.unscaledTime + 10f, complete));
        return id;
    }

    private static void Result(BoltConnection to, string id, bool ok, string message)
    {
        // The text is cut to 40 characters and then Base64-encoded, so a '|' in it cannot add
        // fields. For example, "a|b" is sent as "YXxi".
        if (message.Length > 40) message = message[..40];
        Send(to, $"result|{id}|{(ok ? 1 : 0)}|{Convert.ToBase64String(Encoding.UTF8.GetBytes(message))}");
    }

    private static void Notify(bool ok, string message) => Plugin.UI?.Notice((ok ? "完成：" : "未完成：") + message);

    internal static void Reset()
    {
        pending.Clear(); seen.Clear(); lastRequest.Clear(); relayUntil = 0f; serverPointer = IntPtr.Zero;
    }

    internal static void Tick()
    {
        // When Bolt stops, all protocol state is dropped and pending callbacks are not called.
        if (!BoltNetwork.IsRunning) { Reset(); return; }
        // Works from a snapshot because entries are removed during the loop. A throwing callback
        // is logged so the remaining timeouts still run.
        foreach (KeyValuePair<string, Pending> p in pending.ToArray())
            if (Time.unscaledTime >= p.Value.Deadline)
            { pending.Remove(p.Key); try { p.Value.Complete(false, "请求超时；对方须在关卡内安装 0.2.0 或更新版本。"); } catch (Exception e) { Plugin.Logger.LogWarning(e.Message); } }
        foreach (KeyValuePair<string, float> s in seen.Where(x => x.Value < Time.unscaledTime).ToArray()) seen.Remove(s.Key);
    }

    internal static void ConnectHost()
    {
        if (GameActions.Host) { Notify(true, "当前即为房主。"); return; }
        if (!GameActions.Attached(GameActions.Local) || BoltNetwork.Server == null)
            throw new InvalidOperationException("请先进入关卡。");
        BoltConnection server = BoltNetwork.Server;
        // The callback records the server pointer. A refusal or a timeout sets relayUntil to 0, so
        // RelayReady stays false.
        string id = Start(server, (ok, text) =>
        {
            serverPointer = server.Pointer; relayUntil = ok ? Time.unscaledTime + 120f : 0f; Notify(ok, text);
        });
        Send(server, $"hello|{id}|relay");
        Plugin.UI?.Notice("正在检测房主代执行支持…");
    }

    internal static void Probe(NolanBehaviour p)
    {
        if (!GameActions.Host) { ConnectHost(); return; }
        if (p.entity.Source == null) throw new InvalidOperationException("目标没有远程连接。");
        string id = Start(p.entity.Source, Notify);
        Send(p.entity.Source, $"hello|{id}|owner");
    }

    internal static void Apply(NolanBehaviour p, string action, float value)
    {
        // Heal ignores the caller's value and always sends 1.
        if (action == "heal") value = 1f;
        Submit(action, Target(p), Number(value));
    }

    /// <summary>
    /// World commands have no player, so "-" fills the target field.
    /// </summary>
    internal static void World(string action, bool value) => Submit(action, "-", value ? "1" : "0");
    internal static void Damage(float value) => Submit("uvdamage", "-", Number(value));

    internal static void Spawn(string prefab, int count) => Submit("spawn", prefab, count.ToString(CultureInfo.InvariantCulture));

    private static void Submit(string action, string target, string text)
    {
        Validate(action, target, text);
        NolanBehaviour self = GameActions.Local ?? throw new InvalidOperationException("请先进入关卡。");
        // A command on the local player's own values is applied here without any network message.
        if (CommandRules.IsOwned(action) && target == Target(self)) { GameActions.ApplyOwned(self, action, float.Parse(text, CultureInfo.InvariantCulture)); Notify(true, "自身设置已应用：" + action + " = " + text); return; }
        // The host runs the command itself. Only a command for another client's player is
        // forwarded.
        if (GameActions.Host) { ExecuteHost(self, action, target, text, Notify); return; }
        if (!RelayReady) throw new InvalidOperationException("请在设置页连接房主代执行；房主需安装模组并允许客机请求。");
        BoltConnection server = BoltNetwork.Server ?? throw new InvalidOperationException("房主连接已断开。");
        string id = Start(server, Notify);
        Send(server, $"request|{id}|{action}|{target}|{text}");
        Plugin.UI?.Notice("已发送请求，等待房主 / 目标玩家结果。");
    }

    private static void Validate(string action, string target, string text)
    {
        if (action == "spawn")
        {
            // NumberStyles.None accepts digits only. "3" passes, while "-1", " 3" and "11" are
            // rejected.
            if (!GameActions.Items.Any(x => x.Prefab == target) || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 1 || count > 10)
                throw new InvalidOperationException("无效物品或数量（1–10）。");
        }
        else if (!CommandRules.TryValue(action, text, out _)) throw new InvalidOperationException("命令或数值超出允许范围。");
        if (target.Length == 0 || target.Length > 80) throw new InvalidOperationException("目标标识无效。");
    }

    private static void ExecuteHost(NolanBehaviour requester, string action, string target, string text, Action<bool, string> done)
    {
        GameActions.RequireHost();
        // Validation runs again because this path also serves requests that arrive from the
        // network.
        Validate(action, target, text);
        if (action == "spawn") { GameActions.Spawn(target, int.Parse(text, CultureInfo.InvariantCulture), requester); done(true, "已在请求玩家前方生成物品。"); return; }
        float value = float.Parse(text, CultureInfo.InvariantCulture);
        if (action == "uvdamage") { UVDamageTuning.Apply(value); done(true, $"房主已将全局 UV 灼烧伤害设为 {value:0.##} 倍。"); return; }
        // Value 1 turns the freeze on and any other value turns it off. The boss flag picks which
        // group is frozen.
        if (action == "boss" || action == "monsters") { Plugin.UI.SetFreeze(action == "boss", value == 1f); done(true, "房主已更新冻结状态。"); return; }
        NolanBehaviour player = GameActions.Players.FirstOrDefault(x => GameActions.Attached(x) && Target(x) == target) ?? throw new InvalidOperationException("目标玩家已离开或尚未同步。");
        if (action == "revive") { GameActions.Revive(player); done(true, "房主已发送复苏事件。"); return; }
        if (action == "knockout") { GameActions.Knockout(player); done(true, "房主已发送倒地事件。"); return; }
        if (action == "battery") { GameActions.Battery(player); done(true, "房主已发送电池事件。"); return; }
        // This branch is reached when the host owns the target. requester.entity.IsOwner is true
        // only when the host itself asked, so a client's request also needs AllowHost.
        if (player.entity.IsOwner)
        {
            if (!requester.entity.IsOwner && !Plugin.AllowHost.Value) throw new InvalidOperationException("房主关闭了对自身数值的远程修改。");
            GameActions.ApplyOwned(player, action, value); done(true, "房主已修改目标数值。"); return;
        }
        // Any other target is forwarded to its owner, and done is called later when that owner's
        // result arrives.
        BoltConnection source = player.entity.Source ?? throw new InvalidOperationException("目标玩家连接不可用。");
        string id = Start(source, done); Send(source, $"execute|{id}|{action}|{target}|{text}");
    }

    /// <summary>
    /// Handles a chat event that may carry a peer command. Returns whether the game's chat should still show
    /// it: only events under another key are shown.
    /// </summary>
    internal static bool Receive(SystemChatMessageEvent e)
    {
        // Events under another key go through to the game. Events under this mod's keys never do.
        if (e.StringKey != Key) return e.StringKey != "__DEVOUR_CONTROL_V1__";
        // Null arguments split into one empty field, which Handle drops by the length check.
        try { Handle(e.RaisedBy, (e.Arguments ?? "").Split('|')); }
        catch (Exception error) { Plugin.Logger.LogWarning("Dropped peer message: " + error.Message); }
        return false;
    }

    private static void Handle(BoltConnection from, string[] fields)
    {
        // A malformed message is dropped without an answer.
        if (from == null || fields.Length < 3 || fields[1].Length is 0 or > 64) return;
        string id = fields[1];
        // Compared by pointer, so execute and owner hellos are accepted only from the current
        // server.
        bool fromServer = BoltNetwork.Server != null && BoltNetwork.Server.Pointer == from.Pointer;
        if (fields[0] == "result")
        {
            // Only the connection the request went to can complete it.
            if (fields.Length != 4 || !pending.TryGetValue(id, out Pending? p) || p.Expected.Pointer != from.Pointer) return;
            string message = Encoding.UTF8.GetString(Convert.FromBase64String(fields[3]));
            // The entry is removed before the callback runs, so a duplicate result finds no entry.
            pending.Remove(id);
            p.Complete(fields[2] == "1", message);
            return;
        }
        // An id is handled once; it stays in seen for a minute.
        if (seen.ContainsKey(id)) return;
        // The id is recorded before dispatch, so a repeated message is ignored even when the first
        // attempt failed.
        seen[id] = Time.unscaledTime + 60f;
        // Only a host answers a relay hello, and its result tells the client whether requests are
        // allowed.
        if (fields[0] == "hello" && fields[2] == "relay" && GameActions.Host)
            Result(from, id, Plugin.AllowClientRequests.Value, Plugin.AllowClientRequests.Value ? "房主已允许代执行。" : "房主未允许客机请求。");
        else if (fields[0] == "hello" && fields[2] == "owner" && fromServer)
            Result(from, id, Plugin.AllowHost.Value, Plugin.AllowHost.Value ? "对方已安装模组并允许房主控制。" : "对方已安装模组，但未允许房主控制。");
        else if (fields[0] == "request" && fields.Length == 5 && GameActions.Host)
        {
            // One connection's requests are at least a fifth of a second apart.
            bool early = lastRequest.TryGetValue(from.Pointer, out float last) && Time.unscaledTime - last < .2f;
            // The timestamp is updated even for a rejected request. Requests at 1.00, 1.15 and
            // 1.30 seconds leave only the first one accepted.
            lastRequest[from.Pointer] = Time.unscaledTime;
            try
            {
                if (early) throw new InvalidOperationException("请求过于频繁，请稍后重试。");
                if (!Plugin.AllowClientRequests.Value) throw new InvalidOperationException("房主未允许客机请求。");
                // The requesting player is found by matching its entity's connection to the
                // sender.
                NolanBehaviour requester = GameActions.Players.FirstOrDefault(x => GameActions.Attached(x) && x.entity.Source != null && x.entity.Source.Pointer == from.Pointer)
                    ?? throw new InvalidOperationException("请求玩家尚未同步。");
                // The answer is sent through the callback, so a forwarded command replies only
                // after the target client answers.
                ExecuteHost(requester, fields[2], fields[3], fields[4], (ok, text) => Result(from, id, ok, text));
            }
            catch (Exception error) { Result(from, id, false, error.Message); }
        }
        else if (fields[0] == "execute" && fields.Length == 5 && fromServer)
        {
            try
            {
                // The client checks its own consent, validation and identity before changing
                // values. Any failure is returned as a negative result.
                if (!Plugin.AllowHost.Value) throw new InvalidOperationException("已关闭房主对自身数值的修改。");
                Validate(fields[2], fields[3], fields[4]);
                NolanBehaviour self = GameActions.Local;
                if (self == null || fields[3] != Target(self)) throw new InvalidOperationException("目标不是本机玩家。");
                GameActions.ApplyOwned(self, fields[2], float.Parse(fields[4], CultureInfo.InvariantCulture));
                Result(from, id, true, "目标玩家已应用：" + fields[2] + " = " + fields[4]);
            }
            catch (Exception error) { Result(from, id, false, error.Message); }
        }
    }
}

/// <summary>
/// The return value of Receive decides whether the game's own chat handler still runs.
/// </summary>
[HarmonyPatch(typeof(GameUI), nameof(GameUI.OnEvent), typeof(SystemChatMessageEvent))]
internal static class GameChatPatch
{ private static bool Prefix(SystemChatMessageEvent __0) => PeerCommands.Receive(__0); }

[HarmonyPatch(typeof(Menu), nameof(Menu.OnEvent), typeof(SystemChatMessageEvent))]
internal static class MenuChatPatch
{
    // Keep its ordinary behavior; only this mod's command keys are claimed.
    private static bool Prefix(SystemChatMessageEvent __0) => __0.StringKey != PeerCommands.Key && __0.StringKey != "__DEVOUR_CONTROL_V1__";
}
