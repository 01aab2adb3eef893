// Stand-in for the game's world server (run-emu/TortaLix.Game.exe), a host program that is not
// rebuilt here. Started by the panel with LANVONO_BIND, LANVONO_LEG_PORT, LANVONO_CHARACTER_DIR
// and LANVONO_TAPE, it binds the leg's UDP endpoint, keeps emu-alive-<ip>.txt fresh, keeps the
// joined session in ticket-live.bin, and answers the character-control pipe through the panel's
// own CharacterControlPipe.ListenAsync with the active character of its roster.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cwo.Local;

string bind = Environment.GetEnvironmentVariable("LANVONO_BIND") ?? "127.0.0.3";
int leg = int.TryParse(Environment.GetEnvironmentVariable("LANVONO_LEG_PORT"), out int p) ? p : 2235;
string runEmu = Directory.GetCurrentDirectory();
string charDir = Environment.GetEnvironmentVariable("LANVONO_CHARACTER_DIR") ?? Path.Combine(runEmu, "characters");
string account = Environment.GetEnvironmentVariable("CWOE_ACCOUNT") ?? "test";
Directory.CreateDirectory(charDir);

using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(bind), leg));
byte[] session = RandomNumberGenerator.GetBytes(CharacterControlPipe.SessionBytes);
File.WriteAllBytes(Path.Combine(runEmu, "ticket-live.bin"), session);
Console.WriteLine($"world server stand-in on {bind}:{leg} tape={Environment.GetEnvironmentVariable("LANVONO_TAPE")}");

// The roster the panel reads: roster.txt names custom-chars.<account>.json, its .active-id beside.
string roster = Path.Combine(runEmu, $"custom-chars.{account}.json");
string activeFile = Path.ChangeExtension(roster, ".active-id");
if (!File.Exists(roster))
{
    File.WriteAllText(roster, "[{\"Slot\":0,\"Id\":\"c1\",\"Name\":\"Hero\",\"Properties\":{}}]");
    File.WriteAllText(activeFile, "c1");
}
File.WriteAllText(Path.Combine(runEmu, "roster.txt"), Path.GetFileName(roster));

object gate = new();
CharacterNameResult Handle(byte[] caller, CharacterControlRequest request)
{
    if (!caller.AsSpan().SequenceEqual(session)) return CharacterNameResult.Failed("not the joined session");
    lock (gate)
    {
        var chars = JsonNode.Parse(File.ReadAllText(roster))!.AsArray();
        string active = File.ReadAllText(activeFile).Trim();
        var me = chars.FirstOrDefault(c => (string?)c!["Id"] == active);
        if (me is null) return CharacterNameResult.Failed("no active character");
        switch (request.Operation)
        {
            case CharacterCommand.Rename:
                me["Name"] = request.Name;
                File.WriteAllText(roster, chars.ToJsonString());
                break;
            case CharacterCommand.SelectWorld:
                return new(true, request.WorldType);
        }
        Console.WriteLine($"character: {request.Operation} {request.Name}{request.Page}{request.Class}");
        return new(true, (string?)me["Name"]);
    }
}

_ = CharacterControlPipe.ListenAsync(charDir, Handle, Console.WriteLine);
while (true)
{
    File.WriteAllText(Path.Combine(runEmu, "emu-alive-" + bind.Replace('.', '-') + ".txt"),
        $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()} {bind}");
    await Task.Delay(1000);
}
