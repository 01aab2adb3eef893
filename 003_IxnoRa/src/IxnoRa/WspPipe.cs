using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using Cwo.Local;

namespace IxnoRa;

/// <summary>
/// The WSP pipe server; the game connects to its four pipes (platform, join, events, auth) as a
/// client. A request frame is a little-endian u32 length of what follows, a u16 kind and the body.
/// The reply repeats the kind, then a u32 status (0 = ok, otherwise an error code) and the body, or
/// for an error a u32 detail. Kind 1 announces the game's identity (uid, name), kind 2 asks for the
/// launcher's sign-in (uid, id token), kinds 3-10 go to PlatformLists025 and
/// PlatformSocialActions025. The events pipe is also sent kind 7, the live friends list, on connect
/// and on every WspSession.RefreshSocialStream. Strings are a u16 length and ASCII bytes.
/// </summary>
public static class WspPipe
{
    public const uint EINVALID_REQUEST = 2;
    public const uint EUNAVAILABLE = 3;
    public const uint ESOCIAL_REVISION = 5;
    public const uint ESOCIAL_BLOCKED = 6;
    public const uint ESOCIAL_HAS_INCOMING_REQUEST = 7;
    public const uint ESOCIAL_CAPACITY = 8;
    /// <summary>The detail of EUNAVAILABLE when the launcher's platform cannot answer.</summary>
    public const uint CwoeUnavailable = 1;

    const ushort KindIdentity = 1, KindSignIn = 2, KindFriends = 7;
    const int MaxFrame = 65536;
    static readonly string[] Pipes = ["platform", "join", "events", "auth"];
    static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "blazor-wsp.log");
    static readonly List<NamedPipeServerStream> Subscribers = [];
    static readonly object LogGate = new();
    static int _started;
    static Func<IReadOnlyList<WspSession.RealmEntry>>? _realms;
    static Func<GameService.SocialSnapshot>? _social;
    static Func<EmulatedSocial?>? _graph;
    static Action<string, string>? _log;

    public sealed class Response
    {
        public Response(byte[] body) => Body = body;
        public byte[] Body { get; }
        public uint Code { get; private init; }
        public uint Detail { get; private init; }

        public static Response Error(uint code, uint detail) => new([]) { Code = code, Detail = detail };

        internal byte[] Frame(ushort kind)
        {
            var frame = new byte[10 + (Code == 0 ? Body.Length : 4)];
            BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)frame.Length - 4);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), kind);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(6), Code);
            if (Code == 0) Body.CopyTo(frame, 10);
            else BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(10), Detail);
            return frame;
        }
    }

    /// <summary>Starts the four pipe listeners once per process; later calls do nothing.</summary>
    public static void Start(Func<IReadOnlyList<WspSession.RealmEntry>> realms,
        Func<GameService.SocialSnapshot> social, Func<EmulatedSocial?> graph, Action<string, string> log)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        (_realms, _social, _graph, _log) = (realms, social, graph, log);
        foreach (var pipe in Pipes) _ = Task.Run(() => ListenAsync(pipe));
    }

    static async Task ListenAsync(string pipe)
    {
        for (;;)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream("cwo-wsp-" + pipe, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
            }
            catch (Exception ex)
            {
                server?.Dispose();
                Line(pipe, "listen failed: " + ex.Message);
                await Task.Delay(5000);
                continue;
            }
            _ = Task.Run(() => ServeAsync(pipe, server));
        }
    }

    static async Task ServeAsync(string pipe, NamedPipeServerStream server)
    {
        using var _ = server;
        Line(pipe, "game connected");
        try
        {
            if (pipe == "events")
            {
                lock (Subscribers) Subscribers.Add(server);
                Send(server, new Response(FriendsBody()).Frame(KindFriends));
            }
            var head = new byte[4];
            var kindBytes = new byte[2];
            for (;;)
            {
                await server.ReadExactlyAsync(head);
                uint length = BinaryPrimitives.ReadUInt32LittleEndian(head);
                // A frame without a kind or over the limit cannot be answered in step; the
                // connection is dropped.
                if (length is < 2 or > MaxFrame) { Line(pipe, $"bad frame length {length}; closing"); break; }
                await server.ReadExactlyAsync(kindBytes);
                ushort kind = BinaryPrimitives.ReadUInt16LittleEndian(kindBytes);
                var body = new byte[length - 2];
                await server.ReadExactlyAsync(body);
                var reply = Dispatch(kind, body);
                Line(pipe, reply.Code == 0 ? $"kind={kind} {body.Length}B -> ok {reply.Body.Length}B"
                    : $"kind={kind} {body.Length}B -> error {reply.Code}/{reply.Detail}");
                Send(server, reply.Frame(kind));
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException) { }
        finally { lock (Subscribers) Subscribers.Remove(server); }
        Line(pipe, "game disconnected");
    }

    static Response Dispatch(ushort kind, byte[] body)
    {
        try
        {
            if (kind == KindIdentity) return Identity(body);
            if (kind == KindSignIn) return SignIn(body);
            var social = _social!();
            return PlatformLists025.Reply(kind, body, _realms!(), social)
                ?? PlatformSocialActions025.Reply(kind, body, _graph!(), social)
                ?? Response.Error(EINVALID_REQUEST, 0);
        }
        catch (Exception) { return Response.Error(EUNAVAILABLE, CwoeUnavailable); }
    }

    /// <summary>Kind 1: uid and name of the account the game runs.</summary>
    static Response Identity(byte[] body)
    {
        int at = 0;
        if (!Read(body, ref at, out var uid) || !Read(body, ref at, out var name) || at != body.Length || uid.Length == 0)
            return Response.Error(EINVALID_REQUEST, 0);
        WspSession.SetIdentity(uid, name);
        return new Response([]);
    }

    /// <summary>Kind 2: the uid and id token WritePipeToken left in run-forge; error 1 before any
    /// sign-in.</summary>
    static Response SignIn(byte[] body)
    {
        if (body.Length != 0) return Response.Error(EINVALID_REQUEST, 0);
        var uidFile = Path.Combine(CwoPaths.RunForge, "pipe-uid.txt");
        var tokenFile = Path.Combine(CwoPaths.RunForge, "pipe-id-token.txt");
        if (!File.Exists(uidFile) || !File.Exists(tokenFile)) return Response.Error(1, 0);
        using var wire = new MemoryStream();
        using var writer = new BinaryWriter(wire);
        Write(writer, File.ReadAllText(uidFile).Trim());
        Write(writer, File.ReadAllText(tokenFile).Trim());
        return new Response(wire.ToArray());
    }

    /// <summary>Kind 7 body: u64 revision, u16 count, then per friend uid, name, state byte, u64
    /// revision, realm, session.</summary>
    static byte[] FriendsBody()
    {
        var friends = WspSession.LiveFriends;
        using var wire = new MemoryStream();
        using var writer = new BinaryWriter(wire);
        writer.Write((ulong)WspSession.SocialRevision);
        writer.Write((ushort)friends.Length);
        foreach (var f in friends)
        {
            Write(writer, f.Uid);
            Write(writer, f.Name);
            writer.Write((byte)f.State);
            writer.Write((ulong)f.Rev);
            Write(writer, f.Realm);
            Write(writer, f.Session);
        }
        return wire.ToArray();
    }

    internal static void PushFriends()
    {
        NamedPipeServerStream[] targets;
        lock (Subscribers) targets = Subscribers.ToArray();
        if (targets.Length == 0) return;
        var frame = new Response(FriendsBody()).Frame(KindFriends);
        foreach (var server in targets)
        {
            try { Send(server, frame); Line("events", $"friends -> {WspSession.LiveFriends.Length} rev={WspSession.SocialRevision}"); }
            catch (Exception ex) { Line("events", "push failed: " + ex.Message); }
        }
    }

    /// <summary>Replies and pushes share a connection, so each frame is written whole under its lock.</summary>
    static void Send(NamedPipeServerStream server, byte[] frame)
    {
        lock (server) { server.Write(frame); server.Flush(); }
    }

    static bool Read(byte[] body, ref int at, out string value)
    {
        value = "";
        if (body.Length - at < 2) return false;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at));
        if (length > body.Length - at - 2) return false;
        value = Encoding.ASCII.GetString(body, at + 2, length);
        at += 2 + length;
        return true;
    }

    static void Write(BinaryWriter writer, string? text)
    {
        var bytes = Encoding.ASCII.GetBytes(text ?? "");
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>One line to the pipe's tab and to blazor-wsp.log, tagged with the pipe name.</summary>
    static void Line(string pipe, string text)
    {
        try { _log?.Invoke(pipe, text); } catch { }
        try { lock (LogGate) File.AppendAllText(LogFile, $"{DateTime.Now:HH:mm:ss.fff} [{pipe}] {text}{Environment.NewLine}"); }
        catch { }
    }
}
