/*
 * An in-game control menu drawn with Unity's immediate-mode GUI and opened or closed with a
 * configurable key. Button clicks are queued during OnGUI and run on the next Update, so game
 * changes happen outside the GUI pass. Update watches the active scene handle and calls Cleanup
 * when it changes, rescans players once a second, drains the action queue and ticks peer commands.
 * LateUpdate ticks the freeze, lighting and highlight helpers and keeps the cursor free while the
 * menu is open. While open, the local player's gameplay input is disabled, and closing restores
 * its earlier state and the saved cursor mode.
 */
using Il2CppInterop.Runtime.Attributes;
using Opsive.UltimateCharacterController.Traits;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DevourControl;

public sealed class Overlay : MonoBehaviour
{
    /// <summary>
    /// Static so other code can test whether the menu is open; in this class only Toggle and Close
    /// change it.
    /// </summary>
    internal static bool Open;
    /// <summary>
    /// Key ("tab:label") of the slider whose number is being typed, or null when no typed edit is
    /// open; CommitNumber must accept the draft before it clears.
    /// </summary>
    private string? numberKey;
    /// <summary>
    /// When set, the next digit typed replaces the whole draft, so clicking a value and typing
    /// overwrites it rather than appending.
    /// </summary>
    private bool replaceNumber;
    private float numberMin, numberMax;
    /// <summary>
    /// The input component this menu disabled; inputWasAllowed holds its earlier state so
    /// ReleaseInput can put back exactly that.
    /// </summary>
    private DevourInput? heldInput;
    private bool inputWasAllowed, cursorVisible, unlimitedUV, binding, diagnosed;
    private CursorLockMode cursorLock;
    private int tab, selected;
    /// <summary>
    /// All three are on the unscaled clock: nextScan limits scanning to once a second and nextError
    /// limits error reports to one every five seconds.
    /// </summary>
    private float nextScan, nextError, poison;
    private bool searchActive;
    private Vector2 playerScroll, itemScroll;
    /// <summary>
    /// Instance id of the player waiting for a second knockout click, with confirmUntil as the
    /// deadline; 0 means none.
    /// </summary>
    private int confirmKnockout;
    private float confirmUntil;
    private readonly FreezeController freeze = new();
    private readonly TeammateHighlight highlights = new();
    private readonly WorldHighlight worldHighlights = new();
    private string numberDraft = "";
    /// <summary>
    /// Filled by Button during OnGUI and drained in Update, so a failing action is reported without
    /// breaking the GUI pass.
    /// </summary>
    private readonly Queue<Action> actions = new();
    /// <summary>
    /// Keyed by instance id, holding each player and its acceleration from before the first change,
    /// so factors always scale that original and never compound.
    /// </summary>
    private readonly Dictionary<int, (NolanBehaviour, Vector3)> speeds = new();
    /// <summary>
    /// Starts at -1 so the first Update always counts as a scene change and runs the reset.
    /// </summary>
    private int sceneHandle = -1;
    private int itemCount = 1;
    private float speed = 1f, health = 100f, uv = 100f;
    private string notice = "F8 呼出菜单；F9 保留给祭品高亮。";
    private string search = "";
    /// <summary>
    /// Lighting drafts start from the saved config values.
    /// </summary>
    private float uvLength = Plugin.UVLength.Value;
    private float brightness = Plugin.Brightness.Value;
    private float uvDamage = Plugin.UVDamage.Value;
    private float batteryLife = Plugin.BatteryLife.Value;

    /// <summary>
    /// Pointer constructor used when the component is created on the Il2Cpp side.
    /// </summary>
    public Overlay(IntPtr pointer) : base(pointer) { }

    [HideFromIl2Cpp]
    internal void SetFreeze(bool boss, bool enabled)
    {
        // The host check runs before either flag is touched.
        GameActions.RequireHost();
        if (boss) freeze.Bosses = enabled; else freeze.Monsters = enabled;
        // Applies the new flags now instead of waiting for the next one-second scan.
        freeze.Refresh();
    }

    [HideFromIl2Cpp]
    internal void Notice(string text)
    {
        notice = text;
        // Also logged, so a notice overwritten by a later one is still recorded.
        Plugin.Logger.LogInfo(text);
    }

    [HideFromIl2Cpp]
    internal void SetSpeed(NolanBehaviour p, float factor)
    {
        // Unity's bool conversion also treats a destroyed locomotion component as missing.
        if (!p.locomotion) throw new InvalidOperationException("角色移动组件未就绪。");
        int id = p.GetInstanceID();
        // Only the first call stores the original. Example: original 10, factor 2 gives 20; a
        // later factor of 0.5 gives 5, not 10.
        if (!speeds.TryGetValue(id, out var original))
        {
            original = (p, p.locomotion.MotorAcceleration);
            speeds[id] = original;
        }
        p.locomotion.MotorAcceleration = original.Item2 * factor;
    }

    public void Update()
    {
        try
        {
            int handle = SceneManager.GetActiveScene().handle;
            // A new scene invalidates the cached players and every change made to them, so
            // everything is undone and nextScan = 0 forces an immediate rescan.
            if (handle != sceneHandle)
            {
                Cleanup();
                sceneHandle = handle;
                nextScan = 0f;
                diagnosed = false;
                GameActions.Players = Array.Empty<NolanBehaviour>();
                PeerCommands.Reset();
            }
            if (binding)
            {
                // In binding mode, every KeyCode is checked for a press this frame; None and codes
                // from Mouse0 upward are skipped, and Escape ends binding without changing the
                // key.
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    if (key <= KeyCode.None || key >= KeyCode.Mouse0 || !Input.GetKeyDown(key)) continue;
                    if (key != KeyCode.Escape)
                    {
                        Plugin.MenuKey.Value = key;
                        Notice("菜单按键已设为 " + key);
                    }
                    binding = false;
                    break;
                }
            }
            else if (Input.GetKeyDown(Plugin.MenuKey.Value)) Toggle();
            else if (Open && Input.GetKeyDown(KeyCode.Escape)) Close();
            // Drains every queued action, each in its own try, so one failure becomes a notice and
            // the rest still run.
            while (actions.Count > 0)
            {
                try { actions.Dequeue()(); }
                catch (Exception e)
                {
                    Notice("操作未完成：" + e.Message);
                    Plugin.Logger.LogWarning(e);
                }
            }
            // Once a second: rescan, reapply freeze flags, and log readiness once per scene.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 1f;
                GameActions.Scan();
                freeze.Refresh();
                // Called again because the local player's input component may have changed since
                // the menu opened.
                if (Open) HoldInput();
                if (!diagnosed && GameActions.Local != null)
                {
                    diagnosed = true;
                    var local = GameActions.Local;
                    Plugin.Logger.LogInfo($"Match ready: host={GameActions.Host}, players={GameActions.Players.Length}, health={(bool)local.GetComponent<Health>()}, battery={local.batteryAttribute != null}, poison={local.poisonAttribute != null}");
                }
            }
            PeerCommands.Tick();
            // Every frame while the toggle is on, sets the local UV to 100.
            if (unlimitedUV && GameActions.Local != null) GameActions.ApplyOwned(GameActions.Local, "uv", 100f);
        }
        catch (Exception e)
        {
            // Limits log entries and notices to one per five seconds so a fault that repeats every
            // frame does not flood them.
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 5f;
                Plugin.Logger.LogError(e);
                notice = e.Message;
            }
        }
    }

    public void LateUpdate()
    {
        try
        {
            freeze.LateUpdate();
            LightingTuning.Tick();
            highlights.Tick();
            worldHighlights.Tick();
            // Set again every LateUpdate so game code that relocks the cursor during the frame
            // cannot hide it while the menu is open.
            if (Open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 5f;
                Plugin.Logger.LogWarning(e);
            }
        }
    }

    [HideFromIl2Cpp]
    private void HoldInput()
    {
        var local = GameActions.Local;
        // Returns early when this same component is already held; otherwise inputWasAllowed would
        // be overwritten with the disabled state.
        if (local == null || !local.devourInput || heldInput == local.devourInput) return;
        // Gives back any earlier component before taking the new one.
        ReleaseInput();
        heldInput = local.devourInput;
        inputWasAllowed = heldInput.m_AllowInput;
        heldInput.EnableGameplayInput(false);
    }

    [HideFromIl2Cpp]
    private void ReleaseInput()
    {
        // Unity's check skips a destroyed component, but the reference is cleared either way.
        if (heldInput) heldInput!.EnableGameplayInput(inputWasAllowed);
        heldInput = null;
    }

    [HideFromIl2Cpp]
    private void Toggle()
    {
        if (Open) { Close(); return; }
        // Cursor state is saved before opening so Close can restore it.
        cursorLock = Cursor.lockState;
        cursorVisible = Cursor.visible;
        Open = true;
        HoldInput();
        Notice("菜单已打开。");
    }

    [HideFromIl2Cpp]
    private void Close()
    {
        Open = false;
        // Closing also ends key binding, numeric editing and search typing, so none of them keeps
        // taking keys.
        binding = false;
        numberKey = null;
        searchActive = false;
        ReleaseInput();
        Cursor.lockState = cursorLock;
        Cursor.visible = cursorVisible;
    }

    [HideFromIl2Cpp]
    internal void Cleanup()
    {
        // Closing first restores input and cursor; after that freezes, highlights, lighting and
        // speed changes are undone.
        if (Open) Close();
        freeze.RestoreAll();
        highlights.Restore();
        worldHighlights.Restore();
        LightingTuning.Restore();
        unlimitedUV = false;
        // Pending clicks are dropped so they cannot act on the next scene.
        actions.Clear();
        foreach (var (player, acceleration) in speeds.Values)
            if (player && player.locomotion) player.locomotion.MotorAcceleration = acceleration;
        speeds.Clear();
    }

    public void OnDestroy() => Cleanup();

    [HideFromIl2Cpp]
    private void Button(float x, float y, float w, string text, Action action, bool enabled = true)
    {
        bool previous = GUI.enabled;
        // ANDed with the outer state so a button inside a disabled region stays disabled.
        GUI.enabled = previous & enabled;
        if (GUI.Button(new Rect(x, y, w, 32f), text))
            actions.Enqueue(() => { if (CommitNumber()) action(); });
        GUI.enabled = previous;
    }

    [HideFromIl2Cpp]
    private static void Label(float x, float y, float w, string text) => GUI.Label(new Rect(x, y, w, 32f), text);

    [HideFromIl2Cpp]
    private bool CommitNumber()
    {
        if (numberKey == null) return true;
        // The parsed value is discarded; this only validates, since Slider reads the draft itself
        // each frame.
        if (!NumberInput.TryParse(numberDraft, numberMin, numberMax, out _))
        {
            Notice($"请输入 {NumberInput.Format(numberMin)}–{NumberInput.Format(numberMax)} 范围的数字。");
            return false;
        }
        numberKey = null;
        return true;
    }

    [HideFromIl2Cpp]
    private float Slider(float y, string text, float value, float min, float max, float defaultValue = 1f)
    {
        // Including the tab index keeps sliders with the same label on different tabs apart.
        string key = tab + ":" + text;
        Label(265f, y, 170f, text);
        bool editing = numberKey == key;
        // Editing starts only if any other open draft commits first; while editing, the box shows
        // the draft with a bar.
        if (GUI.Button(new Rect(435f, y, 72f, 32f), editing ? numberDraft + " |" : NumberInput.Format(value)) && CommitNumber())
        {
            numberKey = key;
            numberDraft = NumberInput.Format(value);
            numberMin = min;
            numberMax = max;
            replaceNumber = true;
            searchActive = false;
            editing = true;
        }
        var e = Event.current;
        // Each KeyDown is consumed while editing, so typed keys do not reach other controls.
        if (editing && e.type == EventType.KeyDown)
        {
            if ((e.control || e.command) && e.keyCode == KeyCode.A) replaceNumber = true;
            else if (e.keyCode == KeyCode.Backspace)
            {
                // Backspace clears everything after select-all or on an empty draft, otherwise
                // drops one character, e.g. "12.5" becomes "12.".
                numberDraft = replaceNumber || numberDraft.Length == 0 ? "" : numberDraft[..^1];
                replaceNumber = false;
            }
            else if (e.keyCode == KeyCode.Delete)
            {
                numberDraft = "";
                replaceNumber = false;
            }
            else if (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter) CommitNumber();
            else if (e.character is >= '0' and <= '9' or '.')
            {
                if (replaceNumber) { numberDraft = ""; replaceNumber = false; }
                // Digits and dots are accepted, up to 10 characters.
                if (numberDraft.Length < 10) numberDraft += e.character;
            }
            e.Use();
        }
        // A valid draft drives the shown and returned value live; an invalid one leaves the
        // previous value.
        if (editing && NumberInput.TryParse(numberDraft, min, max, out float parsed)) value = parsed;
        float slid = GUI.HorizontalSlider(new Rect(515f, y + 11f, 205f, 22f), value, min, max);
        // Dragging snaps the value and drops the typed edit.
        if (slid != value)
        {
            value = NumberInput.Snap(slid, min, max);
            numberKey = null;
        }
        if (GUI.Button(new Rect(733f, y, 55f, 32f), "默认"))
        {
            numberKey = null;
            value = defaultValue;
            Notice("该数值已重置；点击对应应用按钮生效。");
        }
        // The caller stores the result in its own field; nothing reaches the game from here.
        return value;
    }

    [HideFromIl2Cpp]
    private void RestoreDefaults()
    {
        Plugin.MenuKey.Value = KeyCode.F8;
        Plugin.AllowHost.Value = Plugin.AllowClientRequests.Value = true;
        Plugin.HighlightTeammates.Value = Plugin.HighlightEnemies.Value = Plugin.HighlightRitual.Value = Plugin.HighlightItems.Value = false;
        Plugin.Brightness.Value = Plugin.UVLength.Value = Plugin.UVDamage.Value = Plugin.BatteryLife.Value = 1f;
        // Cleanup closes the menu and undoes scene changes before the local drafts are reset.
        Cleanup();
        speed = brightness = uvLength = uvDamage = batteryLife = 1f;
        health = uv = 100f;
        poison = 0f;
        itemCount = 1;
        search = "";
        selected = 0;
        confirmKnockout = 0;
        // Cleanup has closed the menu, so Toggle opens it again and saves the current cursor
        // state.
        Toggle();
        Notice("已恢复本机默认配置、倍率、冻结与高亮。物品及玩家血量状态不回滚。");
    }

    public void OnGUI()
    {
        if (!Open) return;
        // Matrix and font sizes are saved so the finally block restores the shared skin even if
        // drawing throws.
        var matrix = GUI.matrix;
        int labelSize = GUI.skin.label.fontSize;
        int buttonSize = GUI.skin.button.fontSize;
        int toggleSize = GUI.skin.toggle.fontSize;
        try
        {
            GUI.skin.label.fontSize = GUI.skin.button.fontSize = GUI.skin.toggle.fontSize = 16;
            // The panel is laid out at 820x640 and scaled to fit 850x670 with a 1.3 cap. Example:
            // 1280x720 gives min(1.506, 1.075) = 1.075; 1920x1080 gives min(2.26, 1.61), capped to
            // 1.3.
            float scale = Mathf.Min(1.3f, Mathf.Min(Screen.width / 850f, Screen.height / 670f));
            // Offset centres the scaled panel: (screen size minus scaled panel size) / 2 on each
            // axis.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 820f * scale) / 2f, (Screen.height - 640f * scale) / 2f, 0f),
                Quaternion.identity, new Vector3(scale, scale, 1f));
            var color = GUI.color;
            GUI.color = new Color(0.055f, 0.065f, 0.08f, 0.97f);
            GUI.DrawTexture(new Rect(0f, 0f, 820f, 640f), Texture2D.whiteTexture);
            GUI.color = color;
            Label(20f, 12f, 440f, "DEVOUR CONTROL  /  控制台 0.5.2");
            Button(470f, 10f, 230f, "Selrelia · torvotix.example", () => Application.OpenURL("https://torvotix.example/"));
            Button(720f, 10f, 80f, "关闭", Close);
            Label(20f, 48f, 780f, $"{(GameActions.Host ? "房主" : "客户端 / 主菜单")}  ·  玩家 {GameActions.Players.Length}  ·  {Plugin.MenuKey.Value} 开关  ·  Esc 关闭");
            string[] tabs = { "玩家 / 自身", "Boss 与怪物", "生成物品", "手电 / 电池", "设置 / 联机" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copies the loop index so each lambda captures its own tab.
                int target = i;
                Button(20 + i * 157, 88f, 150f, (tab == i ? "● " : "") + tabs[i], () => { tab = target; searchActive = false; });
            }
            switch (tab)
            {
                case 0: DrawPlayers(); break;
                case 1: DrawEnemies(); break;
                case 2: DrawItems(); break;
                case 3: DrawLighting(); break;
                case 4: DrawSettings(); break;
            }
            GUI.Box(new Rect(16f, 586f, 788f, 40f), "");
            Label(25f, 591f, 770f, notice);
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 5f;
                Plugin.Logger.LogError("Menu: " + e);
            }
        }
        finally
        {
            GUI.matrix = matrix;
            GUI.skin.label.fontSize = labelSize;
            GUI.skin.button.fontSize = buttonSize;
            GUI.skin.toggle.fontSize = toggleSize;
        }
    }

    [HideFromIl2Cpp]
    private void DrawPlayers()
    {
        var players = GameActions.Players;
        // Content is 44 units per player with a minimum height of 410.
        playerScroll = GUI.BeginScrollView(new Rect(20f, 136f, 225f, 425f), playerScroll, new Rect(0f, 0f, 200f, Mathf.Max(410, players.Length * 44)));
        for (int i = 0; i < players.Length; i++)
        {
            var player = players[i];
            // Destroyed entries are skipped, leaving an empty row at their index.
            if (!player) continue;
            int id = player.GetInstanceID();
            Button(0f, i * 44, 198f, (selected == id ? "● " : "") + GameActions.Name(player) + (player.entity.IsOwner ? " (我)" : ""),
                () => { selected = id; confirmKnockout = 0; });
        }
        GUI.EndScrollView();
        // The selected player by instance id, falling back to the local player when nothing valid
        // is selected.
        var target = players.FirstOrDefault(p => p && p.GetInstanceID() == selected) ?? GameActions.Local;
        if (target == null)
        {
            Label(265f, 145f, 520f, "进入关卡后自动列出玩家。");
            return;
        }
        Label(265f, 136f, 520f, GameActions.Name(target) + "  /  " + GameActions.Status(target));
        var hp = target.GetComponent<Health>();
        // HP is shown only when both the Health component and its attribute exist.
        string status = hp && hp.m_HealthAttribute != null ? $"HP {hp.HealthValue:0.##}/{hp.m_HealthAttribute.MaxValue:0.##}" : "无通用 HP；使用倒地 / 复苏";
        Label(265f, 166f, 520f, status + (target.entity.IsOwner && target.batteryAttribute != null ? $" | UV {target.batteryAttribute.Value:0.##}" : ""));
        bool owner = target.entity.IsOwner;
        bool control = PeerCommands.CanControl(target);
        // Revive, battery and knockout need world access; the other player actions need control of
        // this target.
        Button(265f, 204f, 160f, "复苏（倒地）", () => PeerCommands.Apply(target, "revive", 1f), PeerCommands.CanWorld);
        Button(435f, 204f, 160f, "清毒 / 恢复血量", () => PeerCommands.Apply(target, "heal", 1f), control);
        Button(605f, 204f, 180f, "补充电池（联网）", () => PeerCommands.Apply(target, "battery", 1f), PeerCommands.CanWorld);
        speed = Slider(250f, "移动倍率", speed, 0.25f, 5f, 1f);
        Button(265f, 285f, 160f, "应用移动倍率", () => PeerCommands.Apply(target, "speed", speed), control);
        Button(435f, 285f, 160f, "恢复 1 倍速度", () => { PeerCommands.Apply(target, "speed", 1f); speed = 1f; }, control);
        Button(605f, 285f, 180f, "检测对方模组", () =>
        {
            PeerCommands.Probe(target);
            Notice("已发送检测；对方需安装，默认允许房主控制。");
        }, GameActions.Host && !owner);
        health = Slider(330f, "血量 %（有属性时）", health, 1f, 100f, 100f);
        poison = Slider(365f, "中毒 %", poison, 0f, 100f, 0f);
        uv = Slider(400f, "UV 电量 %", uv, 0f, 100f, 100f);
        Button(265f, 435f, 160f, "应用血量", () => PeerCommands.Apply(target, "health", health), control);
        Button(435f, 435f, 160f, "应用中毒", () => PeerCommands.Apply(target, "poison", poison), control);
        Button(605f, 435f, 180f, "应用 UV", () => PeerCommands.Apply(target, "uv", uv), control);
        Button(265f, 480f, 160f, "手电开启", () => PeerCommands.Apply(target, "light", 1f), control);
        Button(435f, 480f, 160f, "手电关闭", () => PeerCommands.Apply(target, "light", 0f), control);
        // Only decides the label; the click re-checks because the action runs later in Update.
        bool confirming = confirmKnockout == target.GetInstanceID() && Time.unscaledTime < confirmUntil;
        Button(605f, 480f, 180f, confirming ? "确认倒地" : "设为倒地…", () =>
        {
            // A second click on the same target within five seconds sends the knockout; otherwise
            // the click arms it and starts the timer.
            if (confirmKnockout == target.GetInstanceID() && Time.unscaledTime < confirmUntil)
            {
                confirmKnockout = 0;
                PeerCommands.Apply(target, "knockout", 1f);
                return;
            }
            confirmKnockout = target.GetInstanceID();
            confirmUntil = Time.unscaledTime + 5f;
            Notice("5 秒内再次点击确认倒地；可能导致单人局结束。");
        }, PeerCommands.CanWorld);
        // The toggle's value is written back to config every frame.
        Plugin.HighlightTeammates.Value = GUI.Toggle(new Rect(265f, 533f, 520f, 32f), Plugin.HighlightTeammates.Value, "队友高亮（蓝色站立 / 橙色倒地，仅本机）");
    }

    [HideFromIl2Cpp]
    private void DrawEnemies()
    {
        Label(30f, 145f, 750f, "由房主执行冻结；客机连接代执行后可请求。解除时恢复原先组件状态。");
        Button(30f, 200f, 350f, "冻结 Boss", () => PeerCommands.World("boss", true), PeerCommands.CanWorld);
        Button(420f, 200f, 350f, "解除 Boss 冻结", () => PeerCommands.World("boss", false), PeerCommands.CanWorld);
        Button(30f, 245f, 350f, "冻结小怪", () => PeerCommands.World("monsters", true), PeerCommands.CanWorld);
        Button(420f, 245f, 350f, "解除小怪冻结", () => PeerCommands.World("monsters", false), PeerCommands.CanWorld);
        Label(30f, 290f, 740f, GameActions.Host ? $"本机已冻结 {freeze.Count} 个实体；每秒检测新出现的敌人。" : "客机不直接修改敌人；操作结果以房主回执为准。");
        Label(30f, 330f, 740f, "暂停 AI 行为树、控制组件、移动和动画，并保持冻结位置。");
        Label(30f, 370f, 740f, "关卡脚本、已发出的抓取事件和游戏全局计时仍可能继续。");
        // Host-only local unfreeze that clears both flags and restores all frozen entities
        // directly.
        Button(30f, 410f, 350f, "房主：解除所有冻结", () =>
        {
            freeze.Bosses = false;
            freeze.Monsters = false;
            freeze.RestoreAll();
            Notice("已解除全部冻结。");
        }, GameActions.Host);
    }

    [HideFromIl2Cpp]
    private void DrawItems()
    {
        Label(30f, 137f, 140f, "搜索名称 / ID");
        // The button switches typing mode; its label shows the search text or a placeholder.
        if (GUI.Button(new Rect(175f, 138f, 250f, 30f), string.IsNullOrEmpty(search) ? (searchActive ? "输入英文 ID…" : "点击搜索") : search + (searchActive ? " |" : "")))
            searchActive = !searchActive;
        if (GUI.Button(new Rect(430f, 138f, 65f, 30f), "清空")) search = "";
        var e = Event.current;
        if (searchActive && e.type == EventType.KeyDown)
        {
            // Backspace deletes, Return ends typing, other printable characters append up to 64;
            // every KeyDown is consumed.
            if (e.keyCode == KeyCode.Backspace && search.Length > 0) search = search[..^1];
            else if (e.keyCode == KeyCode.Return) searchActive = false;
            else if (!char.IsControl(e.character) && search.Length < 64) search += e.character;
            e.Use();
        }
        Label(515f, 137f, 170f, "每次数量：" + itemCount);
        Button(685f, 137f, 45f, "−", () => itemCount = Mathf.Max(1, itemCount - 1));
        Button(740f, 137f, 45f, "+", () => itemCount = Mathf.Min(10, itemCount + 1));
        Label(30f, 180f, 760f, "生成在自己前方；只使用当前游戏的网络预制体。跨地图祭品可能缺少任务数据。");
        // Case-insensitive match against name and prefab joined together, so an empty search lists
        // all items.
        var items = GameActions.Items.Where(i => (i.Name + i.Prefab).Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Two columns, so rows = (n + 1) / 2. Example: 5 items give 3 rows, 144 units, raised to
        // the 325 minimum.
        itemScroll = GUI.BeginScrollView(new Rect(25f, 225f, 775f, 340f), itemScroll, new Rect(0f, 0f, 745f, Mathf.Max(325, (items.Length + 1) / 2 * 48)));
        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // Column from i % 2, row from i / 2.
            Button(i % 2 * 375, i / 2 * 48, 360f, item.Name + "  /  " + item.Prefab.Replace("Survival", ""),
                () => PeerCommands.Spawn(item.Prefab, itemCount), PeerCommands.CanWorld);
        }
        GUI.EndScrollView();
    }

    [HideFromIl2Cpp]
    private void DrawSettings()
    {
        Button(30f, 145f, 350f, binding ? "请按新按键；Esc 取消" : "修改菜单按键：" + Plugin.MenuKey.Value, () => binding = true);
        bool allowHost = GUI.Toggle(new Rect(30f, 205f, 740f, 32f), Plugin.AllowHost.Value, "允许当前房主通过此模组修改我的血量、中毒、UV、手电和速度");
        // Config is written only on change, not every frame.
        if (allowHost != Plugin.AllowHost.Value) Plugin.AllowHost.Value = allowHost;
        bool allowClients = GUI.Toggle(new Rect(30f, 250f, 740f, 32f), Plugin.AllowClientRequests.Value, "我作为房主时，允许客机请求生成、冻结和玩家修改（默认开启）");
        if (allowClients != Plugin.AllowClientRequests.Value) Plugin.AllowClientRequests.Value = allowClients;
        Button(30f, 300f, 350f, "连接 / 刷新房主代执行", PeerCommands.ConnectHost, !GameActions.Host);
        Label(405f, 300f, 380f, GameActions.Host ? "当前为房主" : PeerCommands.RelayReady ? "代执行连接有效（120 秒）" : "尚未连接房主模组");
        Label(30f, 350f, 750f, "双方均需 0.5.1+；目标数值修改需目标也安装。每个请求等待真实执行回执。");
        // These four highlight toggles write to config every frame.
        Plugin.HighlightTeammates.Value = GUI.Toggle(new Rect(30f, 385f, 365f, 30f), Plugin.HighlightTeammates.Value, "队友高亮（蓝 / 倒地橙）");
        Plugin.HighlightEnemies.Value = GUI.Toggle(new Rect(410f, 385f, 365f, 30f), Plugin.HighlightEnemies.Value, "敌人高亮（红色，含 Boss）");
        Plugin.HighlightRitual.Value = GUI.Toggle(new Rect(30f, 420f, 365f, 30f), Plugin.HighlightRitual.Value, "仪式用品高亮（金色）");
        Plugin.HighlightItems.Value = GUI.Toggle(new Rect(410f, 420f, 365f, 30f), Plugin.HighlightItems.Value, "道具高亮（绿色）");
        Label(30f, 450f, 750f, "高亮仅本机；同类高亮重复时，可按 F9 关闭原祭品高亮。");
        Button(30f, 480f, 350f, "恢复本机默认值", RestoreDefaults);
        Button(405f, 480f, 380f, "更多模组与文章 · torvotix.example", () => Application.OpenURL("https://torvotix.example/"));
        Label(30f, 535f, 750f, "日志：BepInEx/LogOutput.log  |  配置：local.selrelia.devourcontrol.cfg");
    }

    [HideFromIl2Cpp]
    private void DrawLighting()
    {
        // Resolves the target the same way as the player tab.
        var target = GameActions.Players.FirstOrDefault(p => p && p.GetInstanceID() == selected) ?? GameActions.Local;
        Label(30f, 140f, 750f, "目标：" + (target == null ? "未进入关卡" : GameActions.Name(target)) + "（数值可输入；默认仅重置输入，应用后生效）");
        Button(30f, 185f, 190f, "选择自身", () =>
        {
            // Uses 0 when no local player exists, which makes the target fall back to local
            // anyway; the drafts reload from saved config.
            selected = GameActions.Local?.GetInstanceID() ?? 0;
            uvLength = Plugin.UVLength.Value;
            brightness = Plugin.Brightness.Value;
            uvDamage = Plugin.UVDamage.Value;
            batteryLife = Plugin.BatteryLife.Value;
        });
        // False without a target, which disables the per-player apply buttons.
        bool control = target != null && PeerCommands.CanControl(target);
        brightness = Slider(235f, "手电亮度倍率", brightness, 0.1f, 10f, 1f);
        uvDamage = Slider(280f, "UV 伤害倍率（全局）", uvDamage, 0.1f, 10f, 1f);
        batteryLife = Slider(325f, "电池续航倍率", batteryLife, 1f, 20f, 1f);
        Button(30f, 235f, 190f, "应用手电亮度", () => PeerCommands.Apply(target, "brightness", brightness), control);
        // UV damage is sent as one global value, not for the chosen target.
        Button(30f, 280f, 190f, "应用 UV 伤害", () => PeerCommands.Damage(uvDamage), PeerCommands.CanWorld);
        Button(30f, 325f, 190f, "应用电池续航", () => PeerCommands.Apply(target, "batteryLife", batteryLife), control);
        uvLength = Slider(370f, "UV 射程倍率", uvLength, 0.1f, 10f, 1f);
        Button(30f, 370f, 190f, "应用 UV 射程", () => PeerCommands.Apply(target, "uvlength", uvLength), control);
        // Read each frame in Update and cleared by Cleanup on a scene change.
        unlimitedUV = GUI.Toggle(new Rect(30f, 415f, 740f, 32f), unlimitedUV, "保持自身 UV 满电（仅当前关卡）");
        Label(30f, 450f, 750f, LightingTuning.Describe());
        Label(30f, 480f, 750f, "UV 伤害由房主统一处理；2 倍 = 有效照射击退 / 击杀进度加倍。");
        Label(30f, 510f, 750f, "亮度 / 射程基于游戏原始值；无需其他模组。远程双方需 0.5.1。");
        Button(30f, 545f, 300f, "本机倍率恢复 1 倍", () =>
        {
            // Resets saved multipliers and drafts to 1 and restores lighting to its base values.
            Plugin.UVDamage.Value = Plugin.BatteryLife.Value = 1f;
            Plugin.UVLength.Value = Plugin.Brightness.Value = 1f;
            uvLength = brightness = uvDamage = batteryLife = 1f;
            LightingTuning.Restore();
        });
    }
}
