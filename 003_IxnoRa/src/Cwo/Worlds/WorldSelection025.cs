/*
 * Forwards a chosen world type to the local character server. MakeProof computes an HMAC-SHA256
 * keyed by the connection bytes over a versioned label plus the world name. ForwardAsync sends the
 * hex-decoded Proof in the pipe's session slot.
 */
using System.Text;
using Cwo.Local;

namespace Cwo.Worlds;

public sealed record WorldSelection025(string WorldType, string Proof)
{
    public const string Path = "/cwoe/worlds/v1/select";
    public const string LanvonoOrigin = "https://worlds-origin.example:8443";

    public static byte[] MakeProof(ReadOnlySpan<byte> connection, string world) =>
        System.Security.Cryptography.HMACSHA256.HashData(connection, Encoding.ASCII.GetBytes($"CWOE world selection v1:{world}"));

    public async Task<bool> ForwardAsync(string directory, CancellationToken cancel)
    {
        var world = WorldTypes025.FromSelection(WorldType);
        // WorldType must already be canonical, so the alias "creaturetest" is refused. Success
        // needs 64 hex digits, which decode to 32 bytes, and a reply whose Name echoes the world.
        return world is not null && world == WorldType && Proof is { Length: 64 } && Proof.All(char.IsAsciiHexDigit)
            && (await CharacterControlPipe.SendRequestAsync(directory, Convert.FromHexString(Proof),
                new(CharacterCommand.SelectWorld, WorldType: world), cancel)) is { Ok: true } result && result.Name == world;
    }

    public override string ToString() => "CWOE world selection: " + WorldType;
}
