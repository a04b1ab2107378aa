// Replacement for Team Chat's relay server: the rooms, users and attachments it keeps in memory, and the replies
// it gives, in the shape QUANOVIO.Chat.ChatService reads. Room ids are ChatService's: "c:<hash>[#version]" for a
// project room (it comes into being on first use, since every user of the model derives the same id), "n:<CODE>"
// for a room made by /create and joined by its code, and "d:<hash>" for the 1:1 room of two friends (only those
// two reach it). Message ids count up from 1 within a room; a room's revision goes up on every edit and deletion.
// Sending needs presence in the room (/open, until /leave); /poll names the users present.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChatRelay;

internal sealed class Rooms
{
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int MaxPage = 200;

    private sealed class User
    {
        public string Name = "";
        public string Code = "";
        public readonly HashSet<string> Friends = new HashSet<string>();
    }

    private sealed class Message
    {
        public long Id, Ts, Edited;
        public string User = "", Who = "", Text = "";
        public string? Kind, Px;
    }

    private sealed class Room
    {
        public string Id = "", Name = "";
        public string[]? Pair;
        public long Seq, Rev;
        public readonly List<Message> Msgs = new List<Message>();
        public readonly List<string> Present = new List<string>();
    }

    private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
    private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
    private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

    /// <summary>Every signed request names its user; the name is the one the user signs with now.</summary>
    public void Seen(string user, string name)
    {
        if (!_users.TryGetValue(user, out User? u))
        {
            string code;
            do code = NewCode(8); while (_users.Values.Any(x => x.Code == code));
            _users[user] = u = new User { Code = code };
        }
        u.Name = name;
    }

    public object Open(string user, string? roomId, string? name)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        if (room.Name.Length == 0 && !string.IsNullOrWhiteSpace(name)) room.Name = name.Trim();
        if (!room.Present.Contains(user)) room.Present.Add(user);
        var reply = Ok(room);
        reply["name"] = room.Pair != null ? _users[room.Pair.First(k => k != user)].Name : room.Name;
        return reply;
    }

    public object Create(string user, string? name)
    {
        string code;
        do code = NewCode(6); while (_rooms.ContainsKey("n:" + code));
        var room = new Room { Id = "n:" + code, Name = string.IsNullOrWhiteSpace(name) ? code : name.Trim() };
        room.Present.Add(user);
        _rooms[room.Id] = room;
        var reply = Ok(room);
        reply["code"] = code;
        reply["name"] = room.Name;
        return reply;
    }

    public object Send(string user, string? roomId, string? text, string? kind, string? payload)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        if (!room.Present.Contains(user)) return Fail("not_joined");
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(kind)) return Fail("empty");
        room.Msgs.Add(new Message
        {
            Id = ++room.Seq, Ts = Now(), User = user, Who = _users[user].Name,
            Text = text ?? "", Kind = string.IsNullOrEmpty(kind) ? null : kind, Px = payload,
        });
        return Ok(room);
    }

    public object Poll(string user, string? roomId, long since)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        var reply = Page(room, user, room.Msgs.Where(m => m.Id > since), false);
        reply["users"] = room.Present.Select(k => _users[k].Name).ToList();
        return reply;
    }

    /// <summary>The newest <paramref name="count"/> messages, or those just after <paramref name="after"/>, or
    /// the newest before <paramref name="before"/>; "more" tells whether the page left any out on its far side.</summary>
    public object History(string user, string? roomId, int count, long? after, long? before)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        count = Math.Clamp(count, 1, MaxPage);
        if (after != null)
        {
            List<Message> later = room.Msgs.Where(m => m.Id > after.Value).ToList();
            return Page(room, user, later.Take(count), later.Count > count);
        }
        List<Message> older = room.Msgs.Where(m => before == null || m.Id < before.Value).ToList();
        return Page(room, user, older.Skip(Math.Max(0, older.Count - count)), older.Count > count);
    }

    public object Search(string user, string? roomId, string? q, int count)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        count = Math.Clamp(count, 1, MaxPage);
        string term = (q ?? "").Trim();
        List<Message> hits = term.Length == 0
            ? new List<Message>()
            : room.Msgs.Where(m => m.Text.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        return Page(room, user, hits.Skip(Math.Max(0, hits.Count - count)), hits.Count > count);
    }

    public object Leave(string user, string? roomId)
    {
        if (roomId == null || !_rooms.TryGetValue(roomId, out Room? room)) return Fail("no_room");
        room.Present.Remove(user);
        return Ok(room);
    }

    /// <summary>Deletes those of the messages that are the user's own.</summary>
    public object Delete(string user, string? roomId, List<long> ids)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        int deleted = room.Msgs.RemoveAll(m => m.User == user && ids.Contains(m.Id));
        if (deleted > 0) room.Rev++;
        var reply = Ok(room);
        reply["deleted"] = deleted;
        return reply;
    }

    public object Edit(string user, string? roomId, long id, string? text)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        Message? message = room.Msgs.FirstOrDefault(m => m.Id == id);
        if (message == null) return Fail("not_found");
        if (message.User != user) return Fail("not_yours");
        if (string.IsNullOrEmpty(text)) return Fail("empty");
        message.Text = text;
        message.Edited = Now();
        room.Rev++;
        return Ok(room);
    }

    /// <summary>The user's friend code, which another user adds them by.</summary>
    public object Me(string user)
    {
        var reply = Ok(null);
        reply["code"] = _users[user].Code;
        reply["name"] = _users[user].Name;
        return reply;
    }

    public object AddFriend(string user, string? code)
    {
        string c = (code ?? "").Trim().ToUpperInvariant();
        string? friend = _users.FirstOrDefault(kv => kv.Value.Code == c).Key;
        if (c.Length == 0 || friend == null) return Fail("no_user");
        if (friend == user) return Fail("self");
        _users[user].Friends.Add(friend);
        _users[friend].Friends.Add(user);
        string roomId = DmRoomId(user, friend);
        if (!_rooms.ContainsKey(roomId)) _rooms[roomId] = new Room { Id = roomId, Pair = new[] { user, friend } };
        var reply = Ok(null);
        reply["name"] = _users[friend].Name;
        return reply;
    }

    /// <summary>The user's friends with their 1:1 room and its newest message id (/friend/list and /dmrooms).</summary>
    public object Friends(string user)
    {
        var reply = Ok(null);
        reply["friends"] = _users[user].Friends.Select(f =>
        {
            string roomId = DmRoomId(user, f);
            return new Dictionary<string, object?>
            {
                ["ukey"] = f, ["name"] = _users[f].Name, ["room"] = roomId,
                ["last"] = _rooms.TryGetValue(roomId, out Room? r) ? r.Seq : 0,
            };
        }).ToList();
        return reply;
    }

    public object RemoveFriend(string user, string? friend)
    {
        if (friend == null || !_users[user].Friends.Remove(friend)) return Fail("not_found");
        _users[friend].Friends.Remove(user);
        return Ok(null);
    }

    /// <summary>For each asked room ({room, since}) that has messages past since: the room and its newest id.</summary>
    public object Unread(string user, JsonElement asked)
    {
        var rooms = new List<Dictionary<string, object?>>();
        if (asked.ValueKind == JsonValueKind.Array)
            foreach (JsonElement entry in asked.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                string? roomId = Str(entry, "room");
                if (roomId == null || !_rooms.TryGetValue(roomId, out Room? room) || !Reaches(user, room)) continue;
                if (room.Seq > Long(entry, "since"))
                    rooms.Add(new Dictionary<string, object?> { ["room"] = room.Id, ["last"] = room.Seq });
            }
        var reply = Ok(null);
        reply["friends"] = rooms;
        return reply;
    }

    public object Upload(string user, string? roomId, string? ext, byte[] data)
    {
        Room? room = Find(user, roomId);
        if (room == null) return Fail("no_room");
        if (!room.Present.Contains(user)) return Fail("not_joined");
        if (data.Length == 0) return Fail("empty");
        string e = new string((ext ?? "").Where(char.IsLetterOrDigit).Take(8).ToArray()).ToLowerInvariant();
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant() + (e.Length > 0 ? "." + e : "");
        _files[key] = data;
        var reply = Ok(room);
        reply["key"] = key;
        return reply;
    }

    public byte[]? Attachment(string? key) => key != null && _files.TryGetValue(key, out byte[]? data) ? data : null;

    // ── helpers ──

    /// <summary>The room the user may reach by this id; a project room is made on first use.</summary>
    private Room? Find(string user, string? roomId)
    {
        if (string.IsNullOrEmpty(roomId)) return null;
        if (_rooms.TryGetValue(roomId, out Room? room)) return Reaches(user, room) ? room : null;
        if (!roomId.StartsWith("c:", StringComparison.Ordinal)) return null;
        return _rooms[roomId] = new Room { Id = roomId };
    }

    private static bool Reaches(string user, Room room) => room.Pair == null || room.Pair.Contains(user);

    private static string DmRoomId(string a, string b)
    {
        string pair = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        return "d:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pair)), 0, 8).ToLowerInvariant();
    }

    private Dictionary<string, object?> Page(Room room, string user, IEnumerable<Message> msgs, bool more)
    {
        var reply = Ok(room);
        reply["msgs"] = msgs.Select(m => new Dictionary<string, object?>
        {
            ["id"] = m.Id, ["who"] = m.Who, ["text"] = m.Text, ["kind"] = m.Kind, ["px"] = m.Px,
            ["ts"] = m.Ts, ["edited"] = m.Edited, ["mine"] = m.User == user,
        }).ToList();
        reply["more"] = more ? 1 : 0;
        return reply;
    }

    /// <summary>A success; with a room, its newest message id and revision.</summary>
    private static Dictionary<string, object?> Ok(Room? room)
    {
        var reply = new Dictionary<string, object?> { ["ok"] = true };
        if (room != null)
        {
            reply["last"] = room.Seq;
            reply["rev"] = room.Rev;
        }
        return reply;
    }

    public static Dictionary<string, object?> Fail(string error, string? detail = null)
    {
        var reply = new Dictionary<string, object?> { ["ok"] = false, ["error"] = error };
        if (detail != null) reply["detail"] = detail;
        return reply;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string NewCode(int length)
    {
        var sb = new StringBuilder(length);
        for (int i = 0; i < length; i++) sb.Append(CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)]);
        return sb.ToString();
    }

    public static string? Str(JsonElement args, string name) =>
        args.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static long Long(JsonElement args, string name) =>
        args.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : 0;

    public static List<long> Longs(JsonElement args, string name)
    {
        var list = new List<long>();
        if (args.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            foreach (JsonElement x in v.EnumerateArray())
                if (x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out long n)) list.Add(n);
        return list;
    }
}
