using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ChatRelay;
using QUANOVIO.Chat;
using Xunit;
using ChatSettings = global::App.Failures.AppSettings;

namespace QUANOVIO.Tests.Bridge;

/// <summary>
/// Team chat: rooms are keyed by the central model; nothing is sent before chat is set up; messages go through
/// the relay (here the ChatRelay stand-in on loopback).
/// </summary>
[Collection("Revit session")]
public class ChatServiceTests : IDisposable
{
    private static readonly FieldInfo RelayAddress = typeof(ChatService).GetField("_relay", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Starts the relay stand-in on a free loopback port and points ChatService at it: the relay address is read once
    /// from the per-user setting, which HKCU can't give here, so it is put where that read keeps it. Chat is set up
    /// for the session the way the program sets it (the flag holds for the session where HKCU can't be written).
    /// </summary>
    private static Relay StartRelay(string signingKey = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // ChatService's own signing key unless a test wants another.
        signingKey ??= (string)typeof(ChatService).GetMethod("RawFp", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        var relay = new Relay(port, signingKey);
        relay.Start();
        RelayAddress.SetValue(null, relay.Address);
        ChatSettings.SetChatInstalled(true);
        return relay;
    }

    public void Dispose()
    {
        ChatSettings.SetChatInstalled(false);
        RelayAddress.SetValue(null, null);
    }

    [Fact]
    public void Spellings_of_one_central_path_share_a_project_room_per_revit_version()
    {
        string a = ChatService.ProjectRoomId(@"\\srv\prj\Tower.rvt", "2026");
        Assert.Equal(a, ChatService.ProjectRoomId(" //SRV/Prj/TOWER.RVT", "20.26"));
        Assert.Matches("^c:[0-9a-f]{16}#2026$", a);
        Assert.NotEqual(a, ChatService.ProjectRoomId(@"\\srv\prj\Tower.rvt", "2025"));
        Assert.Equal(ChatService.RoomIdForCentralPath(@"\\srv\prj\Tower.rvt"), ChatService.ProjectRoomId(@"\\srv\prj\Tower.rvt", null));
        Assert.Null(ChatService.ProjectRoomId("", "2026"));
        Assert.Equal("Tower", ChatService.ProjectRoomTitle("//srv/prj/Tower.rvt"));
    }

    [Fact]
    public void A_join_code_is_four_to_twelve_letters_or_digits()
    {
        Assert.Equal("n:AB12", ChatService.RoomIdForCode(" ab12 "));
        Assert.Null(ChatService.RoomIdForCode("ab1"));
        Assert.Null(ChatService.RoomIdForCode("ab-12"));
        Assert.Null(ChatService.RoomIdForCode("ABCDEFGHIJKLM"));
    }

    [Fact]
    public void Before_chat_is_set_up_no_request_goes_out()
    {
        ChatResult result = ChatService.Send("n:AB12", "hello");
        Assert.False(result.Ok);
        Assert.Equal("set_up_revit", result.Error);
        Assert.Null(ChatService.DownloadImage("key"));
    }

    [Fact]
    public void Messages_sent_to_a_room_come_back_through_poll_and_history()
    {
        using Relay relay = StartRelay();

        ChatResult created = ChatService.Create("Site team");
        Assert.True(created.Ok, created.Error);
        string room = ChatService.RoomIdForCode(created.Code);
        Assert.NotNull(room);
        Assert.Equal("Site team", ChatService.Open(room, "other title").Name);
        Assert.True(ChatService.Send(room, "first").Ok);
        Assert.True(ChatService.Send(room, "second").Ok);

        ChatResult poll = ChatService.Poll(room, 0);
        Assert.True(poll.Ok, poll.Error);
        Assert.Equal(new[] { "first", "second" }, poll.Msgs.Select(m => m.Body));
        Assert.All(poll.Msgs, m => Assert.True(m.IsMine));
        Assert.Equal(ChatService.DisplayName, poll.Msgs[0].Who);
        Assert.Equal(poll.Msgs[1].Id, poll.Last);
        Assert.Equal(new[] { ChatService.DisplayName }, poll.Users);
        Assert.Empty(ChatService.Poll(room, poll.Last).Msgs);

        ChatResult history = ChatService.History(room, 1);
        Assert.Equal("second", Assert.Single(history.Msgs).Body);
        Assert.Equal(1, history.More);
        Assert.Equal("first", Assert.Single(ChatService.HistoryBefore(room, history.Msgs[0].Id, 50).Msgs).Body);
    }

    [Fact]
    public void An_uploaded_picture_goes_out_as_an_image_message_and_downloads_back()
    {
        using Relay relay = StartRelay();
        string room = ChatService.ProjectRoomId(@"\\srv\prj\Tower.rvt", "2026");
        Assert.True(ChatService.Open(room, "Tower").Ok);

        byte[] picture = { 0xFF, 0xD8, 1, 2, 3 };
        ChatResult upload = ChatService.UploadImage(room, picture, "jpg");
        Assert.True(upload.Ok, upload.Error);
        Assert.True(ChatService.SendAttachment(room, "plan", Resources.Strings.ve(), upload.Key).Ok);

        ChatMessage sent = Assert.Single(ChatService.Poll(room, 0).Msgs);
        Assert.True(sent.IsImage);
        Assert.Equal(picture, ChatService.DownloadImage(sent.Payload));
        Assert.Null(ChatService.DownloadImage("no-such-key"));
    }

    [Fact]
    public void A_refused_request_comes_back_with_the_relays_own_error()
    {
        using Relay relay = StartRelay("another key");

        ChatResult result = ChatService.Create("Site team");
        Assert.False(result.Ok);
        Assert.Equal("bad_sig", result.Error);
        Assert.False(ChatService.LooksBlocked(result));
    }
}
