/*
 * Carries character commands between processes of one user over a named pipe whose name comes from
 * a directory path. SendRequestAsync packs a command into a 48-byte frame and reads back a JSON
 * result. ListenAsync accepts one connection at a time, reads that frame, rebuilds the request
 * with Decode and writes handle's result as JSON. Client and server meet only if PipeName hashes
 * the same directory. The tag encoding in SendRequestAsync and Decode must stay in step.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MELNOZO.Core;

namespace Cwo.Local;

/// <summary>Session-bound character control over a per-user named pipe. This capability exists only
/// for a joined loopback CUSTOM session.</summary>
public static class CharacterControlPipe
{
    /// <summary>
    /// Both sides size the frame as SessionBytes + 1 + MaxLength, which is 32 + 1 + 15 = 48 bytes.
    /// </summary>
    public const int SessionBytes = 32;
    internal const int MaxLength = 15;
    /// <summary>
    /// These tags start at 0x80. That keeps them apart from rename frames, whose tag is the name
    /// length 1..15, and from status, whose tag is 0.
    /// </summary>
    private const byte MaxTag = 0x80, ItemsTag = 0x81, ClassTag = 0x82, WorldTag = 0x83;

    internal static bool IsLocalCustom(string? mode, string? server) =>
        mode == "emu" && (server == "127.0.0.3" || server == "127.0.0.3:1235");

    /// <summary>
    /// Returns an error message, or null when the name is 1 to 15 characters from space through
    /// tilde. Rejecting empty names keeps a rename tag from reading as status tag 0.
    /// </summary>
    internal static string? Validate(string name) =>
        name.Length == 0 ? "usage: /name <new name>" :
        name.Length > MaxLength ? $"character names can be at most {MaxLength} characters" :
        name.Any(c => c < ' ' || c > '~') ? "use printable ASCII characters for the name" : null;

    private static string PipeName(string directory)
    {
        // With a full path and no trailing separator, "dir" and "dir/" give the same pipe. On
        // Windows, upper-casing also folds together spellings that differ only in case.
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (OperatingSystem.IsWindows()) path = path.ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        // Keeps the first 24 hex digits, which are 12 of the 32 hash bytes.
        return "cwo-character-" + Convert.ToHexString(hash)[..24];
    }

    public static Task<CharacterNameResult> SendAsync(string directory, byte[] session,
        string? name, CancellationToken cancel) =>
        SendRequestAsync(directory, session,
            name is null ? new(CharacterCommand.Status, null, 0) : new(CharacterCommand.Rename, name, 0), cancel);

    public static async Task<CharacterNameResult> SendRequestAsync(string directory, byte[] session,
        CharacterControlRequest control, CancellationToken cancel)
    {
        if (session.Length != SessionBytes) return CharacterNameResult.Failed("no joined CUSTOM session");
        var request = new byte[SessionBytes + 1 + MaxLength];
        session.CopyTo(request, 0);
        switch (control.Operation)
        {
            case CharacterCommand.SelectWorld:
                string? world = Worlds.WorldTypes025.FromSelection(control.WorldType);
                if (world is null) return CharacterNameResult.Failed("invalid local character command");
                request[SessionBytes] = WorldTag;
                // The canonical name fills the payload. The listed types are at most 9 characters,
                // and the rest of the payload stays zero, which Decode trims.
                Encoding.ASCII.GetBytes(world, request.AsSpan(33));
                break;
            case CharacterCommand.Rename:
            {
                string desired = control.Name?.Trim() ?? "";
            string? invalid = Validate(desired);
            if (invalid is not null) return CharacterNameResult.Failed(invalid);
                // After Validate the name is 1..15 ASCII characters, so the byte count doubles as
                // the tag; for example, "Bob" gives tag 3 followed by 3 name bytes.
                request[SessionBytes] = (byte)Encoding.ASCII.GetBytes(desired, request.AsSpan(33));
                break;
            }
            case CharacterCommand.Max: request[SessionBytes] = MaxTag; break;
            // A page of zero or less, or a class outside 1..4, falls to the default case and fails
            // without contacting the server.
            case CharacterCommand.Items when control.Page > 0:
                request[SessionBytes] = ItemsTag;
                // The page fills the first four payload bytes, and Decode requires all later bytes
                // to be zero.
                BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(33), control.Page);
                break;
            case CharacterCommand.Class when control.Class is >= 1 and <= 4:
                request[SessionBytes] = ClassTag;
                request[33] = (byte)control.Class;
                break;
            case CharacterCommand.Status: break;
            default: return CharacterNameResult.Failed("invalid local character command");
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The four-second deadline covers connect, write and read together, and the caller's token
        // can still cancel earlier.
        deadline.CancelAfter(TimeSpan.FromSeconds(4));
        using var pipe = new NamedPipeClientStream(".", PipeName(directory),
            PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            // If no connection is made within one second, the call throws TimeoutException, which
            // is reported below as the server being unavailable.
            await pipe.ConnectAsync(1000, deadline.Token);
            await pipe.WriteAsync(request, deadline.Token);
            // The server disposes the pipe after writing, which ends the stream that the
            // deserializer reads to completion.
            return await JsonSerializer.DeserializeAsync<CharacterNameResult>(pipe, cancellationToken: deadline.Token)
                ?? CharacterNameResult.Failed("the character server returned no result");
        }
        catch (TimeoutException) { return CharacterNameResult.Failed("local CUSTOM character server unavailable"); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException)
        {
            // Cancellation, broken pipes and malformed JSON all become one failed result instead
            // of throwing.
            return CharacterNameResult.Failed("no confirmation from the character server");
        }
    }

    /// <summary>
    /// Rebuilds a request from the 16 bytes after the session token, or returns null for a wrong
    /// length, an unknown tag or a malformed payload.
    /// </summary>
    internal static CharacterControlRequest? Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 1 + MaxLength) return null;
        byte tag = payload[0];
        if (tag == 0) return new(CharacterCommand.Status, null, 0);
        if (tag == WorldTag)
        {
            // Zero padding is trimmed, then the name is checked again against the known world
            // types.
            string world = Encoding.ASCII.GetString(payload[1..].TrimEnd((byte)0));
            string? selected = Worlds.WorldTypes025.FromSelection(world);
            return selected is null ? null : new(CharacterCommand.SelectWorld, null, 0, 0, selected);
        }
        // Tags 1..15 are rename lengths, and the name is read from exactly that many payload
        // bytes.
        if (tag <= MaxLength) return new(CharacterCommand.Rename,
            Encoding.Latin1.GetString(payload.Slice(1, tag)), 0);
        if (tag == MaxTag && !payload[1..].ContainsAnyExcept((byte)0)) return new(CharacterCommand.Max, null, 0);
        if (tag == ClassTag && payload[1] is >= 1 and <= 4 && !payload[2..].ContainsAnyExcept((byte)0))
            return new(CharacterCommand.Class, null, 0, payload[1]);
        // A nonzero byte after the page, or a page of zero or less, falls through to null.
        if (tag == ItemsTag && !payload[5..].ContainsAnyExcept((byte)0))
        {
            int page = BinaryPrimitives.ReadInt32LittleEndian(payload[1..]);
            if (page > 0) return new(CharacterCommand.Items, null, page);
        }
        return null;
    }

    /// <summary>
    /// Serves requests one at a time until cancel fires. handle gets a copy of the 32 session bytes
    /// and the decoded request, and it decides the reply.
    /// </summary>
    internal static async Task ListenAsync(string directory, Func<byte[], CharacterControlRequest, CharacterNameResult> handle,
        Action<string> log, CancellationToken cancel = default)
    {
        string name = PipeName(directory);
        while (!cancel.IsCancellationRequested)
        {
            // A timed-out client ends only its own pass of the loop. I/O errors are logged and
            // retried after 200 ms, while any other exception, including one from handle, ends the
            // loop and faults the returned task.
            try
            {
                // A new single-instance server is created for each connection and disposed after
                // replying, which closes the client's stream.
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut,
                    1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Waiting for a client uses only the caller's token, and the three-second deadline
                // starts only once a client connects.
                await pipe.WaitForConnectionAsync(cancel);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                deadline.CancelAfter(TimeSpan.FromSeconds(3));
                var request = new byte[SessionBytes + 1 + MaxLength];
                // A client that closes early raises EndOfStreamException, which is an IOException,
                // so it is logged.
                await pipe.ReadExactlyAsync(request, deadline.Token);
                // A frame that Decode rejects gets a failure reply, and handle is not called.
                var reply = Decode(request.AsSpan(SessionBytes)) is { } control ? handle(request[..SessionBytes], control)
                    : CharacterNameResult.Failed("invalid local character request");
                await JsonSerializer.SerializeAsync(pipe, reply, cancellationToken: deadline.Token);
            }
            catch (OperationCanceledException) { }
            catch (IOException ex) { log("character control pipe: " + ex.Message); await Task.Delay(200); }
        }
    }
}
