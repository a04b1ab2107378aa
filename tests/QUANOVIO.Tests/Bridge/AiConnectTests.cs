using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitBridge;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Bridge;

/// <summary>
/// AI Connect (A10): the MCP server on loopback, its JSON-RPC handling, and the tools it runs in Revit.
/// The names on the wire are the program's hidden strings, so the tests build requests from the same holder.
/// </summary>
[Collection("Revit session")]
public class AiConnectTests
{
    private static string Http(int port, string request)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = 5000;
        NetworkStream stream = client.GetStream();
        byte[] data = Encoding.ASCII.GetBytes(request);
        stream.Write(data, 0, data.Length);
        return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
    }

    [Fact]
    public void The_server_listens_on_loopback_only_guards_its_path_and_frees_the_port_on_stop()
    {
        new UIApplication(new Document());
        RpcServer server = RpcServer.GetInstance();
        server.Start();
        int port = server.Port;
        try
        {
            Assert.True(server.Running);
            // No HKCU here, so the setting gives its default port.
            Assert.Equal(AppSettings.Port, port);
            var listener = (TcpListener)typeof(RpcServer).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            Assert.True(IPAddress.IsLoopback(((IPEndPoint)listener.LocalEndpoint).Address));

            // Header lines end with the hidden line break (gh); the request ends with a blank line.
            // A client tag that is not allowed is refused before the path is looked at.
            Assert.StartsWith(S.lm() + "403", Http(port, "POST /x HTTP/1.1" + S.gh() + S.lf() + ": other" + S.gh() + "\r\n\r\n"));
            // Any path but the one holding the token is unknown.
            Assert.StartsWith(S.lm() + "404", Http(port, "POST " + S.Kv() + "wrong HTTP/1.1" + S.gh() + S.lf() + ": " + S.lG() + S.gh() + "\r\n\r\n"));
        }
        finally
        {
            server.Stop();
        }

        Assert.False(server.Running);
        var again = new TcpListener(IPAddress.Loopback, port);
        again.Start();
        again.Stop();
    }

    // The server's dispatch of one JSON-RPC message (HandleClient hands each parsed request to it).
    private static JObject Rpc(JObject request) =>
        (JObject)typeof(RpcServer).GetMethod("Dispatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(RpcServer.GetInstance(), new object[] { request });

    [Fact]
    public void Initialize_echoes_a_supported_version_else_offers_the_default_and_records_the_client()
    {
        JObject reply = Rpc(new JObject { [S.LH()] = 1, [S.lP()] = S.lQ(), [S.y()] = new JObject { [S.ls()] = S.MH(), [S.lS()] = new JObject { [S.Lc()] = " Zed " } } });
        Assert.Equal(1, (int)reply[S.LH()]);
        Assert.Equal(S.MH(), (string)reply[S.MF()][S.ls()]);
        Assert.True(RpcServer.GetInstance().clientActivity.ContainsKey("Zed"));

        reply = Rpc(new JObject { [S.LH()] = 2, [S.lP()] = S.lQ(), [S.y()] = new JObject { [S.ls()] = "1999-01-01" } });
        Assert.Equal(S.Mg(), (string)reply[S.MF()][S.ls()]);
    }

    [Fact]
    public void Errors_go_to_requests_and_never_to_notifications()
    {
        JObject unknown = Rpc(new JObject { [S.LH()] = "a", [S.lP()] = "nope" });
        Assert.Equal(-32601, (int)unknown[S.Lf()][S.Mf()]);
        Assert.Equal(S.lX() + "nope", (string)unknown[S.Lf()][S.Ls()]);

        Assert.Equal(-32600, (int)Rpc(new JObject { [S.LH()] = 3 })[S.Lf()][S.Mf()]);
        JObject notAnObject = Rpc(null);
        Assert.Equal(-32600, (int)notAnObject[S.Lf()][S.Mf()]);
        Assert.Equal(JTokenType.Null, notAnObject[S.LH()].Type);

        Assert.Null(Rpc(new JObject { [S.lP()] = "nope" }));
        // The notification prefix is never answered, even with an id.
        Assert.Null(Rpc(new JObject { [S.LH()] = 4, [S.lP()] = S.lp() + "x" }));
    }

    [Fact]
    public void A_tool_call_runs_in_revit_and_a_failing_tool_comes_back_as_a_tool_error()
    {
        new UIApplication(new Document());
        RpcServer server = RpcServer.GetInstance();
        int before = server.RequestCount;

        JObject help = Rpc(new JObject { [S.LH()] = 5, [S.lP()] = S.lr(), [S.y()] = new JObject { [S.Lc()] = S.mm(), [S.lW()] = new JObject { [S.mo()] = true } } });
        Assert.False((bool)help[S.MF()][S.lw()]);
        Assert.Equal(HelpIndex.BuildFullListing(), (string)JObject.Parse((string)help[S.MF()][S.kx()][0][S.LB()])[S.mT()]);

        JObject bad = Rpc(new JObject { [S.LH()] = 6, [S.lP()] = S.lr(), [S.y()] = new JObject { [S.Lc()] = "no_such_tool" } });
        Assert.True((bool)bad[S.MF()][S.lw()]);
        Assert.Contains(S.mv() + "no_such_tool", (string)bad[S.MF()][S.kx()][0][S.LB()]);
        Assert.Equal(before + 2, server.RequestCount);
        Assert.Equal("no_such_tool", server.lastMethod);
    }

    [Fact]
    public void The_tool_list_advertises_the_read_tools_and_the_command_tools()
    {
        JArray tools = (JArray)Rpc(new JObject { [S.LH()] = 7, [S.lP()] = S.lR() })[S.MF()][S.Ll()];
        var names = new System.Collections.Generic.List<string>();
        foreach (JToken t in tools) names.Add((string)t[S.Lc()]);
        Assert.Contains(S.Mi(), names);
        Assert.Contains(S.mm(), names);
        Assert.Contains(S.OU(), names);
        Assert.Equal(names.Count, new System.Collections.Generic.HashSet<string>(names).Count);
    }

    [Fact]
    public void Only_help_works_with_no_model_open()
    {
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Assert.NotNull(ToolCatalog.ExecuteTool(ui, S.mm(), new JObject(), DateTime.Now.AddSeconds(5))[S.mT()]);
        var ex = Assert.Throws<InvalidOperationException>(() => ToolCatalog.ExecuteTool(ui, S.Mi(), new JObject(), DateTime.Now.AddSeconds(5)));
        Assert.Equal(S.mt(), ex.Message);
    }

    [Fact]
    public void Edit_tools_are_refused_while_editing_is_not_allowed()
    {
        var doc = new Document();
        var ui = new UIApplication(doc);
        Assert.False(AppSettings.AllowEdit);
        Assert.True(CommandHandlers.IsEditCommand(S.OU()));
        var ex = Assert.Throws<InvalidOperationException>(() => ToolCatalog.ExecuteTool(ui, S.OU(), new JObject(), DateTime.Now.AddSeconds(5)));
        Assert.Equal(S.OY(), ex.Message);
    }

    [Fact]
    public void Help_ranks_a_heading_match_before_a_body_match_and_falls_back_to_the_full_listing()
    {
        // Entry 0's title is HK; hB is only in entry 5's description.
        string summary = HelpIndex.BuildSummary("hb, HK!", 2);
        Assert.StartsWith(S.HE(), summary);
        int first = summary.IndexOf(S.HH() + S.HK() + S.HG(), StringComparison.Ordinal);
        int second = summary.IndexOf(S.HH() + S.hA() + S.HG(), StringComparison.Ordinal);
        Assert.True(first >= 0 && second > first, summary);

        // Zero or fewer results means one.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(HelpIndex.BuildSummary("hk", 0), System.Text.RegularExpressions.Regex.Escape(S.HI())));

        string full = HelpIndex.BuildFullListing();
        Assert.Equal(full, HelpIndex.BuildSummary("  "));
        // One letter is no token, and a word that scores nowhere matches nothing.
        Assert.Equal(full, HelpIndex.BuildSummary("h"));
        Assert.Equal(full, HelpIndex.BuildSummary("zzzzqqq"));
    }

    [Fact]
    public void Token_cost_weights_cache_writes_and_reads_against_plain_input()
    {
        var usage = new TokenUsage { InputTokens = 1000, CacheWriteTokens = 2000, CacheReadTokens = 10000, OutputTokens = 1000 };
        Assert.Equal(0.0285, UsageTracker.ComputeCost(usage), 10);
        Assert.Equal(14000, usage.Total);
    }

    [Fact]
    public void A_cli_runs_own_reported_cost_is_recorded_once()
    {
        // ChatSession sets it from the CLI's report; the panel's RecordUsage takes it in place of the estimate.
        // The ledger itself is in HKCU, which can't be read here.
        UsageTracker.PendingCost = 0.42;
        UsageTracker.RecordUsage(new TokenUsage { InputTokens = 1000 });
        Assert.Equal(0, UsageTracker.PendingCost);
    }
}
