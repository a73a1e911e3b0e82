/*
 * Drives the plug-in through a scripted Host as a user would, feeding it text lines for key
 * presses, clicks, typed values and waits, then checks game objects, Plugin settings and what
 * Engine recorded as output and on-screen controls. Each test builds its own Host and disposes it,
 * mostly through using, so patches, freezes and the overlay do not carry over to the next test.
 * Plugin settings, Overlay.Open and Engine's records are static, which is why the tests run one at
 * a time. PeerTests imports Do and Printed from here.
 */
using DevourControl;
using Photon.Bolt;
using UnityEngine;
using Xunit;

// The tests share the plug-in's and the stand-ins' static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each menu job, run through the example host as a user would.</summary>
public class MenuTests
{
    /// <summary>
    /// Lines run in the given order, and each one sees the state the earlier ones left, such as the
    /// menu opened by a preceding "key F8".
    /// </summary>
    internal static void Do(Host host, params string[] lines) { foreach (var line in lines) host.Run(line); }
    /// <summary>
    /// Matches a substring in any line recorded in Engine.Output, so a message printed by an
    /// earlier step also counts.
    /// </summary>
    internal static bool Printed(string text) => Engine.Output.Any(l => l.Contains(text));

    [Fact]
    public void LoadBindsSettingsAddsOverlayAndPatches_UnloadUnpatches()
    {
        // Built by hand, not with using, because the test calls Dispose itself part-way through to
        // check the unload.
        var host = new Host(false);
        // The settings are bound as soon as the host exists, with F8 as the default menu key.
        Assert.Equal(KeyCode.F8, Plugin.MenuKey.Value);
        Assert.True(Plugin.UI);
        // A mistyped key or time prints the commands instead of ending the host.
        Do(host, "key F88", "wait x", "key F8");
        // With the menu open, a request to enable gameplay input is held back, so m_AllowInput
        // stays false.
        host.Local.devourInput.EnableGameplayInput(true);
        Assert.False(host.Local.devourInput.m_AllowInput);
        // After unloading, the same call goes through even with Overlay.Open forced to true, which
        // shows the input patch is gone.
        host.Dispose();
        Overlay.Open = true;
        host.Local.devourInput.EnableGameplayInput(true);
        // Open is static, so it is reset here to keep later tests from starting with the menu
        // open.
        Overlay.Open = false;
        Assert.True(host.Local.devourInput.m_AllowInput);
    }

    [Fact]
    public void MenuKeyHoldsInputAndCursor_EscCloses_KeyRebinds()
    {
        using var host = new Host(false);
        // "input on" tries to turn gameplay input back on while the menu is open.
        Do(host, "key F8", "input on");
        Assert.False(host.Local.devourInput.m_AllowInput);
        // While the menu is open, the cursor is freed and shown.
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        host.Run("key Escape");
        Assert.True(host.Local.devourInput.m_AllowInput);
        // Closing the menu puts back the locked, hidden cursor and lets input through.
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        // Escape while rebinding cancels only the rebind: the menu stays open, the second click on
        // the rebind button still works, and the next key pressed, F9, becomes the menu key
        // without closing the menu.
        Do(host, "key F8", "click 设置 / 联机", "click 修改菜单按键：F8", "key Escape", "click 修改菜单按键：F8", "key F9");
        Assert.Equal(KeyCode.F9, Plugin.MenuKey.Value);
        Assert.True(Overlay.Open);
        host.Run("key F9");
        Assert.False(Overlay.Open);
    }

    [Fact]
    public void OwnValuesApply_OutOfRangeNumberIsRefused()
    {
        using var host = new Host(false);
        var p = host.Local;
        // Each numeric field is clicked by the value it shows, then given a new value by typing
        // and applied with its own button.
        Do(host, "key F8", "click 0", "type 40", "click 应用中毒", "click 100", "type 30", "click 应用血量",
            "click 100", "type 55", "click 应用 UV", "click 手电关闭", "click 1", "type 2.5", "click 应用移动倍率");
        // Health is rounded to three places to absorb float error before it is compared with 30.
        Assert.Equal((40f, 30f, 55f, false), (p.poisonAttribute.Value, MathF.Round(p.GetComponent<Opsive.UltimateCharacterController.Traits.Health>().HealthValue, 3), p.batteryAttribute.Value, p.flashlightSpot.enabled));
        // The speed multiplier scales the baseline acceleration of 0.18 (see below): 2.5 × 0.18 =
        // 0.45.
        Assert.Equal(0.45f, p.locomotion.MotorAcceleration.x, 3);
        // The last three steps try 150 in the poison field, which lies outside 0–100.
        Do(host, "click 清毒 / 恢复血量", "click 恢复 1 倍速度", "click 手电开启", "click 40", "type 150", "click 应用中毒");
        // The refused 150 leaves poison at 0, the value the cure button had set.
        Assert.Equal((0f, 100f, true), (p.poisonAttribute.Value, p.GetComponent<Opsive.UltimateCharacterController.Traits.Health>().HealthValue, p.flashlightSpot.enabled));
        Assert.Equal(0.18f, p.locomotion.MotorAcceleration.x, 3);
        Assert.True(Printed("请输入 0–100 范围的数字。"));
    }

    [Fact]
    public void WorldEventsGoOutForTheChosenPlayer_OnlyInAFittingState()
    {
        using var host = new Host(false);
        // "Teammate" picks the target player, and a revive is refused while that player is not
        // down.
        Do(host, "key F8", "click Teammate", "click 复苏（倒地）");
        Assert.True(Printed("目标未倒地"));
        // "Set down" only asks for confirmation, so no knockout is sent until the confirm click.
        Do(host, "down on", "click 复苏（倒地）", "down off", "click 设为倒地…");
        // The revive goes out to all clients, naming the chosen player as the one revived and the
        // local player as the reviver.
        Assert.True(Printed($"ReviveEvent -> AllClients: Player={host.Teammate.entity}, Reviver={host.Local.entity}"));
        Assert.False(Printed("KnockoutEvent"));
        Do(host, "click 确认倒地", "click 补充电池（联网）");
        Assert.True(Printed($"KnockoutEvent -> AllClients: Player={host.Teammate.entity}, UsingPoison=True"));
        Assert.True(Printed($"UseBatteryEvent -> AllClients: Player={host.Teammate.entity}"));
    }

    [Fact]
    public void FreezeHoldsBossAndMonstersApart_ReleaseRestores()
    {
        using var host = new Host(false);
        Do(host, "key F8", "click Boss 与怪物", "click 冻结 Boss");
        // The position is taken before the wait so the check can show the boss did not move along
        // z for a whole second.
        var at = host.Boss.transform.position;
        host.Run("wait 1");
        var tree = host.Boss.GetComponent<BehaviorDesigner.Runtime.Behavior>();
        Assert.Equal((at.z, false, false, 0f, true), (host.Boss.transform.position.z, host.Boss.enabled, host.Boss.locomotion.enabled, host.Boss.GetComponent<Animator>().speed, tree.isPaused));
        var demon = UnityEngine.Object.FindObjectOfType<SurvivalDemonBehaviour>();
        // A boss freeze leaves other monsters running.
        Assert.True(demon.enabled);
        Do(host, "click 冻结小怪", "wait 1");
        // The status line reports 3 frozen entities, found by a scan that repeats every second.
        Assert.Contains(Engine.Controls, c => c.Text == "本机已冻结 3 个实体；每秒检测新出现的敌人。");
        Do(host, "click 解除 Boss 冻结");
        // Releasing the boss restores its components, animator speed 1 and the unpaused tree, but
        // the monster frozen separately stays disabled.
        Assert.Equal((true, true, 1f, false, false), (host.Boss.enabled, host.Boss.locomotion.enabled, host.Boss.GetComponent<Animator>().speed, tree.isPaused, demon.enabled));
        Do(host, "click 房主：解除所有冻结");
        // Only the host's release-all brings the separately frozen monster back.
        Assert.True(demon.enabled && demon.locomotion.enabled);
    }

    [Fact]
    public void SpawnSearchesAndLaysOutRowsOfThree_RefusedOutsideALevel()
    {
        using var host = new Host(false);
        Do(host, "key F8", "click 生成物品", "click 点击搜索", "type goat", "key Return");
        // The search leaves exactly one result button, in the "local name  /  English name" form.
        Assert.Equal(["山羊  /  Goat"], Engine.Controls.Where(c => c.Kind == "button" && c.Text.Contains("  /  ")).Select(c => c.Text));
        for (int i = 0; i < 12; i++) host.Run("click +");
        // Twelve presses of plus and five of minus leave a count of 5, so plus stops at 10: 10 − 5
        // = 5.
        Do(host, "click −", "click −", "click −", "click −", "click −", "click 山羊  /  Goat");
        var spawned = UnityEngine.Object.FindObjectsOfType<SurvivalInteractable>().Where(i => i.name == "SurvivalGoat(Clone)").ToArray();
        Assert.Equal(5, spawned.Length);
        // Items go in rows of three, so the fifth item, at index 4, is in the second slot of the
        // second row.
        Assert.Equal((0.45f, 1.95f), (spawned[4].transform.position.x, spawned[4].transform.position.z));
        // "lobby" leaves the level, and a spawn is refused there.
        Do(host, "lobby", "key F8", "click 山羊  /  Goat");
        Assert.True(Printed("物品只能在实际关卡内生成。"));
    }

    [Fact]
    public void FlashlightMultipliersScaleCapturedValues_BackToOneRestores_KeepUVFull()
    {
        using var host = new Host(false);
        var p = host.Local;
        // "#2" picks the second control with the same text, here a second field that shows 1.
        Do(host, "key F8", "click 手电 / 电池", "click 1", "type 2", "click 应用手电亮度", "click 1 #2", "type 1.5", "click 应用 UV 射程");
        host.Run("state");
        // Brightness 2 doubles the captured light intensity of 3 to 6, and UV range 1.5 takes the
        // ray distance from 10 to 15.
        Assert.Equal((6f, 2f, 15f), (p.flashlightSpot.intensity, p.volumetricLightBeam.intensity, p.m_focusRaycastDistance));
        Assert.Contains(Engine.Controls, c => c.Text == "亮度 2x：光源 6 / 原始 3；UV 射线 15");
        // "fry on" switches the flashlight into another state, and the multipliers are applied
        // again to the values captured in that state.
        Do(host, "fry on", "wait 0.5");
        Assert.Equal((16f, 18f, 4f), (p.flashlightSpot.intensity, p.flashlightSpot.range, p.volumetricLightBeam.intensity));
        Do(host, "click 本机倍率恢复 1 倍", "fry off");
        // Setting the multipliers back to 1 puts back the captured values: intensity 3, range 15
        // and ray distance 10.
        Assert.Equal((3f, 15f, 10f), (p.flashlightSpot.intensity, p.flashlightSpot.range, p.m_focusRaycastDistance));
        Do(host, "click 保持自身 UV 满电（仅当前关卡）", "fry on", "wait 2");
        // Holding UV full keeps the battery near full through 2 s of drain.
        Assert.True(p.batteryAttribute.Value >= 99f);
    }

    [Fact]
    public void UVDamageTwiceCompletesTheFocusWaitInHalf_StoredDurationUnchanged()
    {
        using var host = new Host(false);
        Do(host, "key F8", "click 手电 / 电池", "click 1 #1", "type 2", "click 应用 UV 伤害", "wait 3.5");
        var wait = host.Boss.GetComponent<BehaviorDesigner.Runtime.Behavior>().Tasks[0];
        // The stored wait stays at 3 s; only the time counted against it is doubled.
        Assert.Equal(3f, wait.waitDuration);
        // At ×2 the 3 s focus wait completes after 3 / 2 = 1.5 s.
        Assert.True(Printed("Azazel: focusTime completed after 1.5 s"));
        Assert.False(Printed("completed after 3 s"));
    }

    [Fact]
    public void BatteryLifeFourDrainsAQuarter_OtherAttributesUntouched()
    {
        using var host = new Host(false);
        var battery = host.Local.batteryAttribute;
        Do(host, "key F8", "click 手电 / 电池", "click 1 #2", "type 4", "click 应用电池续航", "fry on");
        float before = battery.Value;
        host.Run("wait 1");
        // One second of drain at battery life 4 takes 30 × 0.125 = 3.75.
        Assert.Equal(30 * 0.125f, before - battery.Value, 3);
        // The drain is scaled when applied, so the stored auto-update amount keeps its −0.5.
        Assert.Equal(-0.5f, battery.m_AutoUpdateAmount);
        var poison = host.Local.poisonAttribute;
        poison.m_AutoUpdateAmount = 2f;
        poison.UpdateValue();
        // Poison is another attribute on the same update path, and it gains its full 2 with its
        // amount unchanged.
        Assert.Equal((2f, 2f), (poison.Value, poison.m_AutoUpdateAmount));
        // With ManualBatteryWrite set, an update applies the unscaled −0.5. The flag is static, so
        // it is cleared again right away.
        LightingTuning.ManualBatteryWrite = true;
        battery.UpdateValue();
        LightingTuning.ManualBatteryWrite = false;
        Assert.Equal(before - 3.75f - 0.5f, battery.Value, 3);
    }

    [Fact]
    public void HighlightsColourByKind_SwitchingOffPutsOutlinesBack()
    {
        using var host = new Host(false);
        Do(host, "key F8", "click 队友高亮（蓝色站立 / 橙色倒地，仅本机）", "down on", "click 设置 / 联机",
            "click 敌人高亮（红色，含 Boss）", "click 仪式用品高亮（金色）", "click 道具高亮（绿色）");
        Color Of(string name) => UnityEngine.Object.FindObjectsOfType<Outline>().Single(o => o.gameObject.name == name).OutlineColor;
        // The teammate is down, so its outline is orange, not blue.
        Assert.Equal(new Color(1f, .35f, .15f), Of("Teammate"));
        Assert.Equal(new Color(1f, .15f, .15f, 1f), Of("Azazel"));
        Assert.Equal(new Color(1f, .8f, .1f, 1f), Of("SurvivalGoat"));
        Assert.Equal(new Color(1f, .8f, .1f, 1f), Of("SurvivalRat"));
        Assert.Equal(new Color(.2f, 1f, .4f, 1f), Of("SurvivalBattery"));
        Do(host, "click 队友高亮（蓝 / 倒地橙）", "click 敌人高亮（红色，含 Boss）", "click 仪式用品高亮（金色）", "click 道具高亮（绿色）");
        // Once every highlight is off, outlines remain only on the objects that had them before,
        // in this order.
        Assert.Equal(["Nolan", "Teammate", "SurvivalRat"], UnityEngine.Object.FindObjectsOfType<Outline>().Select(o => o.gameObject.name));
        // The outlines that remain are put back to white, OutlineVisible and enabled.
        Assert.All(UnityEngine.Object.FindObjectsOfType<Outline>(), o => Assert.Equal((Color.white, Outline.Mode.OutlineVisible, true), (o.OutlineColor, o.OutlineMode, o.enabled)));
    }

    [Fact]
    public void SettingsSwitches_RestoreDefaultsKeepsMenuOpen_WebsiteOpens()
    {
        using var host = new Host(false);
        Do(host, "key F8", "click 设置 / 联机", "click 允许当前房主通过此模组修改我的血量、中毒、UV、手电和速度",
            "click 我作为房主时，允许客机请求生成、冻结和玩家修改（默认开启）", "click 道具高亮（绿色）",
            "click Boss 与怪物", "click 冻结 Boss", "click 设置 / 联机");
        // Both permission switches were turned off, and the boss is still frozen.
        Assert.False(Plugin.AllowHost.Value || Plugin.AllowClientRequests.Value);
        Assert.False(host.Boss.enabled);
        Do(host, "click 恢复本机默认值", "click 更多模组与文章 · torvotix.example");
        // Restoring defaults turns both permissions back on, releases the boss and keeps the menu
        // open.
        Assert.True(Plugin.AllowHost.Value && Plugin.AllowClientRequests.Value && Overlay.Open && host.Boss.enabled);
        // Item highlighting defaults to off.
        Assert.False(Plugin.HighlightItems.Value);
        Assert.True(Printed("OpenURL https://torvotix.example/"));
    }

    [Fact]
    public void NewSceneDropsFreezesSpeedsAndRelay()
    {
        using var host = new Host(false);
        // "level" loads a new scene, and the wait of 1.1 s outlasts the one-second scan for new
        // enemies.
        Do(host, "key F8", "click 1", "type 2", "click 应用移动倍率", "click Boss 与怪物", "click 冻结 Boss", "click 冻结小怪", "level", "wait 1.1");
        Assert.True(host.Boss.enabled && host.Boss.locomotion.enabled);
        // The speed multiplier is dropped with the scene, leaving the baseline 0.18.
        Assert.Equal(0.18f, host.Local.locomotion.MotorAcceleration.x, 3);
        Assert.False(Overlay.Open);
    }
}
