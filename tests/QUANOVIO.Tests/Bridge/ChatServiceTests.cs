using QUANOVIO.Chat;
using Xunit;

namespace QUANOVIO.Tests.Bridge;

/// <summary>Team chat (B1): rooms are keyed by the central model; nothing is sent before chat is set up.</summary>
public class ChatServiceTests
{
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
}
