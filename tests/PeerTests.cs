/*
 * Tests the peer protocol carried in SystemChatMessageEvent. Each message has StringKey
 * PeerCommands.Key and '|'-separated Arguments: a kind (hello, request, execute or result), an id
 * and further fields. Host(false) plays the room host and Host(true) a client; incoming messages
 * are injected with "receive" lines, and Sent reads back the last message the engine logged as
 * sent. The tests cover relaying, answering results, refusals when settings are off, messages that
 * are ignored, and protocol messages kept out of chat.
 */
using System.Text;
using DevourControl;
using Horror;
using Photon.Bolt;
using UnityEngine;
using Xunit;
using static MenuTests;

/// <summary>The peer protocol over chat events, in both roles, through the example host.</summary>
public class PeerTests
{
    /// <summary>The last peer message sent: its target and its fields, a result's text decoded.</summary>
    static (string To, string[] Fields) Sent()
    {
        // The target is the text between "-> " and the first ':' after it, and the fields are
        // whatever follows "Arguments=", which is 10 characters long.
        string line = Engine.Output.Last(l => l.StartsWith("[Bolt] SystemChatMessageEvent"));
        string[] fields = line[(line.IndexOf("Arguments=") + 10)..].Split('|');
        // A result's fourth field is Base64 of UTF-8 text, and it is decoded so the tests can
        // compare it as plain text.
        if (fields[0] == "result") fields[3] = Encoding.UTF8.GetString(Convert.FromBase64String(fields[3]));
        return (line[(line.IndexOf("-> ") + 3)..line.IndexOf(':')], fields);
    }

    static bool Shown(Host host, string key)
    {
        // Only output recorded after this point is checked, so chat lines from earlier steps do
        // not count.
        int before = Engine.Output.Count;
        host.Chat.OnEvent(new SystemChatMessageEvent { StringKey = key, Arguments = "x", RaisedBy = host.Remote });
        return Engine.Output.Skip(before).Any(l => l.StartsWith("[Chat]"));
    }

    [Fact]
    public void HostAnswersRelayRunsSpawnAndRelaysTheOwnersResult()
    {
        using var host = new Host(false);
        host.Run("receive hello|h1|relay");
        Assert.Equal(("client 1", "result", "h1", "1"), (Sent().To, Sent().Fields[0], Sent().Fields[1], Sent().Fields[2]));
        host.Run("receive request|r1|spawn|SurvivalBattery|2");
        Assert.Equal(["result", "r1", "1"], Sent().Fields[..3]);
        var items = UnityEngine.Object.FindObjectsOfType<SurvivalInteractable>().Where(i => i.name == "SurvivalBattery(Clone)");
        // Requested items are placed at or beyond the requesting teammate's x, not the host's.
        Assert.All(items, i => Assert.True(i.transform.position.x >= host.Teammate.transform.position.x));
        Do(host, "wait 0.3", $"receive request|r2|health|{host.Teammate.entity.NetworkId}|50");
        // A health change for another player is forwarded as an execute to that player. Field 1, a
        // newly made id, is skipped in the comparison.
        Assert.Equal(["execute", "health", host.Teammate.entity.NetworkId.ToString(), "50"], Sent().Fields.Where((_, i) => i != 1));
        host.Run("receive result|{id}|1|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("已应用")));
        // The owner's answer is relayed back under the client's own id, r2, with its text.
        Assert.Equal(["result", "r2", "1", "已应用"], Sent().Fields);
    }

    [Fact]
    public void ClientConnectsRelay_RequestsAndTakesResults_RunsExecuteAndProbe()
    {
        using var host = new Host(true);
        Do(host, "key F8", "click Boss 与怪物");
        // Without a relay, freeze buttons that need the host are shown disabled.
        Assert.DoesNotContain(Engine.Controls, c => c.Text == "冻结 Boss" && c.Enabled);
        Do(host, "click 设置 / 联机", "click 连接 / 刷新房主代执行");
        Assert.Equal(("server", "hello", "relay"), (Sent().To, Sent().Fields[0], Sent().Fields[2]));
        Do(host, "receive result|{id}|1|b2s=", "click Boss 与怪物", "click 冻结 Boss");
        Assert.Contains(Engine.Controls, c => c.Text == "冻结 Boss" && c.Enabled);
        // The boss freeze is sent as a request with "-" for its target field.
        Assert.Equal(["request", "boss", "-", "1"], Sent().Fields.Where((_, i) => i != 1));
        host.Run("receive result|{id}|1|b2s=");
        Assert.True(Printed("完成：ok"));
        host.Run($"receive execute|e1|health|{host.Local.entity.NetworkId}|40");
        // An execute for the local entity is applied, and its result carries 1 in field 2.
        Assert.Equal((40f, "1"), (host.Local.GetComponent<Opsive.UltimateCharacterController.Traits.Health>().HealthValue, Sent().Fields[2]));
        host.Run("receive hello|p1|owner");
        // An "owner" hello is answered so the host can tell that this mod is installed.
        Assert.Equal(["result", "p1", "1"], Sent().Fields[..3]);
    }

    [Fact]
    public void RefusalsSettingsOffWrongSenderRepeatedIdAndKeys()
    {
        using var host = new Host(false);
        Plugin.AllowClientRequests.Value = false;
        host.Run("receive hello|h1|relay");
        // With client requests off, the hello and the request are both answered with 0.
        Assert.Equal(["result", "h1", "0"], Sent().Fields[..3]);
        host.Run("receive request|r1|spawn|SurvivalBattery|1");
        Assert.Equal(["result", "r1", "0"], Sent().Fields[..3]);
        Plugin.AllowClientRequests.Value = true;
        int sends = Engine.Output.Count(l => l.StartsWith("[Bolt]"));
        // A repeated id, a hello with no fields, a result for an unknown id and an execute sent to
        // the host side are all dropped without any reply.
        Do(host, "wait 0.3", "receive request|r1|spawn|SurvivalBattery|1", "receive hello", "receive result|zz|1|b2s=", "receive execute|e1|health|1|40");
        // The send count is unchanged, so none of these produced a reply.
        Assert.Equal(sends, Engine.Output.Count(l => l.StartsWith("[Bolt]")));
        // Messages under either protocol key stay out of chat, while ordinary keys such as
        // chat.joined still show.
        Assert.False(Shown(host, PeerCommands.Key) || Shown(host, "__DEVOUR_CONTROL_V1__"));
        Assert.True(Shown(host, "chat.joined"));

        // A result from another connection leaves the request waiting, and it times out.
        Do(host, "key F8", "click Teammate", "click 检测对方模组");
        Assert.Equal(("client 1", "hello", "owner"), (Sent().To, Sent().Fields[0], Sent().Fields[2]));
        string id = Sent().Fields[1];
        // The result arrives from "client 2", not from the connection the probe went to.
        host.Chat.OnEvent(new SystemChatMessageEvent { StringKey = PeerCommands.Key, Arguments = $"result|{id}|1|b2s=", RaisedBy = new BoltConnection("client 2") });
        Assert.False(Printed("完成：ok"));
        // After 10.5 s with no fitting answer, the request times out.
        host.Run("wait 10.5");
        Assert.True(Printed("未完成：请求超时"));
    }

    [Fact]
    public void ClientRefusesExecuteWhenHostCommandsAreOff()
    {
        using var host = new Host(true);
        Plugin.AllowHost.Value = false;
        host.Run($"receive execute|e1|health|{host.Local.entity.NetworkId}|40");
        host.Run("receive hello|p1|owner");
        Assert.Equal(100f, host.Local.GetComponent<Opsive.UltimateCharacterController.Traits.Health>().HealthValue);
        // With host commands off, both the execute and the owner probe are answered with 0, and
        // health stays at 100.
        Assert.True(Engine.Output.Count(l => l.Contains("Arguments=result|e1|0|") || l.Contains("Arguments=result|p1|0|")) == 2);
    }
}
