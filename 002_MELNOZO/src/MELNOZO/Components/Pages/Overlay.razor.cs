/*
 * Runs an overlay page whose status text, realm, friend list and position readout come from a
 * saved settings dictionary and from blocking HTTP reads against endpoints on 127.0.0.1.
 * OnInitialized picks a realm default from the saved server, then Refresh reloads status, friends,
 * position and realm. Travel actions post a realm id to the panel port and set only the status
 * text from the reply. Each loader catches its own exceptions, so one failing endpoint leaves the
 * other values and its own previous value as they were.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;

namespace MELNOZO.Components.Pages;

public partial class Overlay
{
    /// <summary>
    /// True only while DoPlay or DoTravel runs; both reset it in finally.
    /// </summary>
    private bool busy;
    private string status = "";
    private string realm = "";
    private string server = "";
    /// <summary>
    /// Holds HTML built by XyzPart once a position is read, so it must be rendered as raw markup.
    /// </summary>
    private string xyz = "…";

    protected override void OnInitialized()
    {
        try
        {
            // The realm default follows the server the user has saved.
            var dict = Settings.Load();
            // A missing key leaves server null, and the null-conditional checks below then fall
            // through to the local test realm.
            dict.TryGetValue("server", out server);
            // The first match wins, so a server matching both patterns gets the US realm.
            realm = server?.Contains("203.0.113.") == true ? "omega-us-bluewater"
                  : server?.Contains("remote-realm.example") == true ? "omega-remote-custom"
                  : "omega-local-test";
        }
        catch { }
        // Runs even if loading settings threw, in which case realm stays empty unless LoadRealm
        // sets it.
        Refresh();
    }

    // Fill the form from localhost reads only.
    private void Refresh()
    {
        try { status = Launch.AnyRunning() ? "Game is running" : "Ready to play"; }
        catch { status = "?"; }
        try { LoadFriends(); } catch { }
        try { LoadXyz(); } catch { }
        // Runs last so a live chat-room answer overrides the realm default derived from the
        // server.
        try { LoadRealm(); } catch { }
    }
    private async System.Threading.Tasks.Task DoPlay()
    {
        busy = true;
        // Task.Run keeps the blocking launch off the render thread. Refresh in finally rewrites
        // status from the running check, so the launch text or error is replaced unless that check
        // throws.
        try { status = await System.Threading.Tasks.Task.Run(() => Launch.PlayViaOfficial(120)); } catch (System.Exception e) { status = "launch failed: " + e.Message; }
        finally { busy = false; Refresh(); }
    }
    // Travel to a friend: the backend moves the running game to the friend's realm.
    private void JoinFriend(string realmId)
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
            var json = System.Text.Json.JsonSerializer.Serialize(new { realm = realmId });
            // Result blocks until the reply or the 30-second timeout. A non-success reply gives no
            // detail, while a thrown exception's message is appended.
            var resp = http.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/travel", new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
            status = resp.IsSuccessStatusCode ? $"travel -> {realmId} (rejoining)" : "travel failed";
        }
        catch (System.Exception e) { status = "travel failed: " + e.Message; }
    }

    // Switch realm: us-bluewater for US, the local test realm otherwise.
    private void DoTravel(bool us)
    {
        busy = true;
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
            // True maps to the US realm and false to the local test realm, which the status labels
            // EU.
            var json = System.Text.Json.JsonSerializer.Serialize(new { realm = us ? "omega-us-bluewater" : "omega-local-test" });
            var resp = http.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/travel", new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
            // No Refresh follows, so the realm field keeps its old value until the next Refresh.
            status = resp.IsSuccessStatusCode ? $"travel -> {(us ? "US" : "EU")} (rejoining)" : "travel failed";
        }
        catch (System.Exception e) { status = "travel failed: " + e.Message; }
        finally { busy = false; }
    }

    private void LoadRealm()
    {
        try
        {
            using var h = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
            var raw = h.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/chat-room").Result;
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // A missing or null room becomes empty, so no branch below changes realm.
            var room = doc.RootElement.TryGetProperty("room", out var r) ? (r.GetString() ?? "") : "";
            // test rooms = TEST, *-us = US, anything else = EU.
            if (room.IndexOf("test", System.StringComparison.OrdinalIgnoreCase) >= 0)
                realm = "omega-remote-custom";
            else if (room.EndsWith("-us", System.StringComparison.OrdinalIgnoreCase))
                realm = "omega-us-bluewater";
            else if (room.Length > 0)
                realm = "omega-local-test";
            // else: server unreachable / no chat-room yet → leave the
            // SERVER-derived default from OnInitialized so the realm button
            // matches the selected server.
        }
        catch { /* server unreachable → keep the server-derived default */ }
    }

    // Fill the XYZ readout from the live /pos read, else from last-character.cfg.
    private void LoadXyz()
    {
        try
        {
            using var h = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(5) };
            var raw = h.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/pos").Result;
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // An ok that is false or absent skips to the file fallback below, as does any
            // exception.
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                double px = doc.RootElement.TryGetProperty("x", out var a) ? a.GetDouble() : 0;
                double py = doc.RootElement.TryGetProperty("y", out var b2) ? b2.GetDouble() : 0;
                double pz = doc.RootElement.TryGetProperty("z", out var zz) ? zz.GetDouble() : 0;
                // The casts truncate toward zero: 12.9 shows as 12 and -3.7 as -3.
                xyz = XyzPart("X:", (long)px) + " " + XyzPart("Y:", (long)py) + " " + XyzPart("Z:", (long)pz);
                return;
            }
        }
        catch { }
        // Fallback: the lastpos file the game saved on its last exit.
        try
        {
            var cfg = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Lanvono", "CubeWorldOmega", "last-character.cfg");
            foreach (var ln in System.IO.File.ReadAllLines(cfg))
            {
                var p = ln.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                // The first line with three numbers passing both range checks wins. For example,
                // "0.5 10 20" is skipped because its first value is not above 1 in magnitude.
                if (p.Length >= 3 && double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var kx)
                    && double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ky)
                    && double.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var kz)
                    && System.Math.Abs(kx) > 1 && System.Math.Abs(kz) < 100000)
                {
                    // Render exactly what /pos prints: cfg lines are X, Z, Y.
                    xyz = XyzPart("X:", (long)kx) + " " + XyzPart("Z:", (long)ky) + " " + XyzPart("Y:", (long)kz);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Label and value are joined without escaping; the invariant culture keeps negatives as "-42".
    /// </summary>
    private static string XyzPart(string label, long v)
        => "<span class=\"ov-lab\">" + label + "</span> <span class=\"ov-val\">" + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</span>";

    // Friends from the local backend's social snapshot.
    private readonly System.Collections.Generic.List<FriendRow> friends = new();
    private sealed record FriendRow(string Name, string Realm);
    private void LoadFriends()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
            // Uses a fixed port here rather than the panel port used by the other reads.
            var raw = http.GetStringAsync("http://127.0.0.1:5290/api/plus/social").Result;
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // Clearing comes only after a successful parse, so a failed fetch keeps the old list.
            // An error inside the loop leaves a partial list.
            friends.Clear();
            if (doc.RootElement.TryGetProperty("friends", out var arr))
                foreach (var el in arr.EnumerateArray())
                {
                    var name = el.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                    var rlm = el.TryGetProperty("realm", out var r) ? (r.GetString() ?? "") : "";
                    if (!string.IsNullOrWhiteSpace(name)) friends.Add(new FriendRow(name, rlm));
                }
        }
        catch { }
    }

    /// <summary>
    /// With no part parameter, an empty one or "all", every section except "ctl" shows. Otherwise
    /// only the named part shows, and repeated parameters join with commas and match nothing. If
    /// parsing throws, every part shows.
    /// </summary>
    private bool Show(string part) { try { var pp = QueryHelpers.ParseQuery(new Uri(Nav.Uri).Query); if (!pp.TryGetValue("part", out var p)) return part != "ctl"; var s = p.ToString(); return string.IsNullOrEmpty(s) || s == "all" ? part != "ctl" : s == part; } catch { return true; } }
}
