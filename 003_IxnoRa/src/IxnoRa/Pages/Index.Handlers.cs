using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace IxnoRa.Pages;

// The page's controls: accounts, launch mode, recordings, social, realms, options, the update,
// Play and the game controls, teleport, characters, overlay, relays and the log.
public partial class Index
{
    // ----- accounts and realm

    async Task AddAccount()
    {
        loginBusy = true;
        try
        {
            await Login.SignInAsync();
            currentId = Accounts.Current.Id;
            SaveOptionsNow();
            _ = Game.RefreshSocialAsync();
        }
        catch (Exception ex) { Game.LogLine("sign-in failed: " + ex.Message); }
        finally { loginBusy = false; }
    }

    void OnRealmChanged(string? realm)
    {
        if (!string.IsNullOrWhiteSpace(realm)) TopRealm = realm;
    }

    void OnAccountChanged(ChangeEventArgs e)
    {
        Accounts.Switch(e.Value?.ToString() ?? currentId);
        currentId = Accounts.Current.Id;
        if (!SelectSocialSource()) Login.Restore(Accounts.Current.Uid);
        SaveOptionsNow();
        Game.LogLine($"account: {Accounts.Current.Display}");
        _ = Game.RefreshSocialAsync();
    }

    /// <summary>The local player's name is chat-name.txt beside the exe (the emu's CWOE_ACCOUNT).</summary>
    void OnLocalRename(ChangeEventArgs e)
    {
        var name = (e.Value?.ToString() ?? "").Trim();
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "chat-name.txt"), name);
            Game.LogLine($"account: local player name '{name}'");
        }
        catch (Exception ex) { Game.LogLine("rename failed: " + ex.Message); }
    }

    /// <summary>Removes the signed-in account's saved session and selects the next account.</summary>
    Task SignOut()
    {
        string uid = Login.Uid;
        try
        {
            File.Delete(Path.Combine(Path.GetDirectoryName(Auth.SessionPath) ?? "", "session-" + uid + ".json"));
            if (Auth.Load()?.Uid == uid) File.Delete(Auth.SessionPath);
        }
        catch (Exception ex) { Game.LogLine("sign out: " + ex.Message); }
        Accounts.Switch("");
        currentId = Accounts.Current.Id;
        Login.Restore(Accounts.Current.Uid);
        SaveOptionsNow();
        Game.LogLine($"account: signed out {uid}");
        return Task.CompletedTask;
    }

    // ----- launch mode and setup

    /// <summary>The chosen mode is saved; the CUSTOM modes' social lists show at once.</summary>
    void PostLaunchMode()
    {
        SaveOptionsNow();
        if (SelectSocialSource()) _ = Game.RefreshSocialAsync();
    }

    void OnModeChanged(ChangeEventArgs e)
    {
        launchMode = e.Value?.ToString() ?? launchMode;
        PostLaunchMode();
    }

    void OnRouteOfficial(ChangeEventArgs e)
    {
        Game.SetRouteOfficial(e.Value is true);
        routeOfficial = Game.RouteOfficial();
    }

    /// <summary>A realm, tape or server picked in the setup: saved, and the running relay or
    /// replay server follows it.</summary>
    async Task ResyncMitmClient()
    {
        mitmServer = MitmServerFor(mitmRealm);
        vanillaServer = VanillaServerFor(vanillaRealm);
        PostLaunchMode();
        string mode = launchMode, tape = selectedTape, mitm = mitmRealm;
        if (mode == "mitm" && GameRunning) await Task.Run(() => Game.SwitchRelayRealm(mitm));
        else if (mode == "replay") await Task.Run(() => Game.EnsureReplayTape(tape));
    }

    void OnEmuRealmChanged(string? realm)
    {
        emuRealm = realm ?? emuRealm;
        PostLaunchMode();
    }

    // ----- recordings

    async Task Replay(string tapePath)
    {
        launchMode = "replay";
        selectedTape = tapePath;
        PostLaunchMode();
        await Task.Run(() => Game.EnsureReplayTape(tapePath));
    }

    async Task DeleteRec(string tapePath)
    {
        await Task.Run(() => Game.DeleteTape(tapePath));
        if (selectedTape == tapePath) selectedTape = GameService.ListReplayTapes().FirstOrDefault()?.Path ?? CwoPaths.DefaultTape;
    }

    // ----- mods

    async Task ApplyMods()
    {
        modBusy = true;
        logTab = "MODS";
        try { await Task.Run(Game.ApplyMods); }
        finally { modBusy = false; modInfo = GameService.ModLoaderInfo(); }
    }

    void OpenModLoader()
    {
        var exe = GameService.ModLoaderInfo().ExePath;
        if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
        else Game.LogLine($"mods: no CWOML app at {exe}");
    }

    // ----- social and realms

    async Task AddFriend()
    {
        var error = await Game.SocialAddNow(addFriendText);
        if (error is not null) Game.LogLine("social: request failed: " + error);
        addFriendText = "";
    }

    void SocialTestAccept() => Game.SocialInjectTest();

    Task RespondFriend(GameService.SocialEntry friend, bool accept) => SocialAct(accept ? "accept" : "decline", friend);

    Task BlockFriend(GameService.SocialEntry friend) => SocialAct("block", friend);

    Task CancelFriend(GameService.SocialEntry friend) => SocialAct("cancel", friend);

    async Task SocialAct(string action, GameService.SocialEntry friend)
    {
        var error = await Game.SocialActNow(action, friend.Uid, friend.Rev);
        if (error is not null) Game.LogLine($"social: {action} failed: {error}");
    }

    void JoinFriend(GameService.SocialEntry friend) => _ = Task.Run(() => Game.JoinRealmRelaunch(friend.Realm));

    async Task RefreshRealms() => await Game.RefreshRealmsAsync(Login.SignedIn ? Login.IdToken : null);

    void JoinRealm(GameService.RealmInfo realm) => _ = Task.Run(() => Game.JoinRealmRelaunch(realm.Id));

    // ----- game options

    /// <summary>omega.mp3 stays renamed only while the game runs.</summary>
    Task SaveMusic(bool suppress)
    {
        antiMenuMusic = suppress;
        SaveOptionsNow();
        Game.ApplyMenuMusic(suppress && GameRunning);
        return Task.CompletedTask;
    }

    Task SaveVideo()
    {
        UseServerSeedChanged();
        return Task.CompletedTask;
    }

    // ----- update

    Task Update() => RunUpdate(false);

    Task ArchiveDownload() => RunUpdate(true);

    async Task RunUpdate(bool archiveOnly)
    {
        if (updating) return;
        updating = true;
        logTab = "UPDATE";
        try
        {
            if (await Game.UpdateGameAsync(archiveOnly) && !archiveOnly)
            {
                ReadGameBuild();
                // Play follows the new release unless the exe was picked elsewhere.
                if (gameExe.StartsWith(Path.Combine(BetaDir, "releases"))) gameExe = GameUpdater.ResolveGameExe("cubeworld.exe") ?? gameExe;
            }
        }
        finally { updating = false; }
    }

    // ----- Play and the game

    /// <summary>Play: the mode's server first (relay legs, replay or custom world server), then
    /// the game.</summary>
    async Task Launch()
    {
        if (busy) return;
        busy = true;
        status = "launching";
        try
        {
            SaveOptionsNow();
            var (srv, rlm) = ModeTarget();
            string mode = launchMode, tape = selectedTape;
            bool ready = await Task.Run(() =>
            {
                if (mode == "mitm") EnsureMitmRelays();
                else if (mode == "replay") Game.EnsureReplayTape(tape);
                else if (mode == "emu") return Game.EnsureCustomServer();
                return true;
            });
            if (!ready) { status = "custom server not ready"; return; }
            ArmWorldPatches();
            SelectSocialSource();
            string token = Login.SignedIn ? Login.IdToken ?? "" : "", user = Accounts.Current.Label;
            await Task.Run(() => Game.LaunchVanilla(srv, rlm, shadows, viewRange, bloom, vsync, windowed, cpuBackend, gameExe, "",
                resolution, memoryLimitMb, true, maximized, user, token, antiMenuMusic, mode, worldType));
            status = $"{ModeLabel(mode)} {srv}";
        }
        finally { busy = false; }
    }

    /// <summary>The world patches the game reads once at start, in run-mitm: seedpatch.txt (the
    /// terrain seed of the normal world), flatpatch.txt (the plain's height), plotmepatch.txt
    /// (plot size and border). One that does not apply is removed.</summary>
    void ArmWorldPatches()
    {
        void Arm(string name, string? text)
        {
            var path = Path.Combine(CwoPaths.RunMitm, name);
            if (text is null) File.Delete(path); else File.WriteAllText(path, text);
        }
        try
        {
            Directory.CreateDirectory(CwoPaths.RunMitm);
            Arm("seedpatch.txt", !useServerSeed && worldType == "normal" && tgenSeed.Trim().Length > 0 ? tgenSeed.Trim() : null);
            Arm("flatpatch.txt", worldType is "normal" or "creaturetest" ? null : flatWorldHeight.ToString(CultureInfo.InvariantCulture));
            Arm("plotmepatch.txt", worldType is "plotme" or "backrooms" or "poolrooms" or "gallery" ? $"{plotMeSize} {plotMeRoad}" : null);
        }
        catch (Exception ex) { Game.LogLine("patches: " + ex.Message); }
    }

    /// <summary>Every running cubeworld.exe, not only ours.</summary>
    void KillGame()
    {
        Game.KillOurGames();
        foreach (var p in Process.GetProcessesByName("cubeworld"))
            try { p.Kill(); Game.LogLine($"kill: cubeworld pid={p.Id}"); } catch { }
    }

    void StartRecord()
    {
        Game.StartRecording(recordPath);
        recordStatus = "recording " + Path.GetFileName(Game.RecordingTarget);
    }

    async Task StartAndRecord()
    {
        KillGame();
        StartRecord();
        launchMode = "mitm";
        PostLaunchMode();
        await Launch();
    }

    void StopRecord()
    {
        string tape = Game.RecordingTarget;
        Game.StopRecording();
        recordStatus = $"saved {Path.GetFileName(tape)} ({Game.TapeLineCount(tape)} ticks)";
    }

    // E (0x45), Escape (0x1B), Enter (0x0D) to the game window.
    void PostGameE() => _ = Game.PostGameKey(0x45);

    void PostGameE3() => _ = Game.PostGameKey(0x45, 3);

    void PostGameEscape() => _ = Game.PostGameKey(0x1B);

    void PostGameEnter() => _ = Game.PostGameKey(0x0D);

    // ----- teleport (inputs in cfg file order) and characters

    void OnTpXChanged(ChangeEventArgs e) => tpX = e.Value?.ToString() ?? "";

    void OnTpYChanged(ChangeEventArgs e) => tpY = e.Value?.ToString() ?? "";

    void OnTpZChanged(ChangeEventArgs e) => tpZ = e.Value?.ToString() ?? "";

    /// <summary>Hold commits like Set (holding the spot); unticked it releases.</summary>
    async Task OnTpFreezeChanged(ChangeEventArgs e)
    {
        tpFreeze = e.Value is true;
        if (tpFreeze) await SetTp(); else ClearTp();
    }

    async Task SetTp()
    {
        static double? Axis(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        double? x = Axis(tpX), y = Axis(tpY), z = Axis(tpZ);
        bool hold = tpFreeze;
        tpStatus = "setting...";
        tpStatus = Reply(await Task.Run(() => Game.Teleport(x, y, z, hold, false, null)));
    }

    void ClearTp() => tpStatus = Reply(Game.Teleport(null, null, null, false, true, null));

    void OnNewCharNameChanged(ChangeEventArgs e) => newCharName = e.Value?.ToString() ?? "";

    async Task SetCharName()
    {
        var r = await Game.RenameCharacterAsync(newCharName, CancellationToken.None);
        charStatus = r.Ok ? $"name: {r.Name}{(r.Draft ? " (next created character)" : "")}" : r.Error ?? "failed";
    }

    /// <summary>The world server's roster (run-emu/roster.txt names custom-chars.&lt;name&gt;.json,
    /// its active id beside it) and the joined session's character name.</summary>
    async Task RefreshChars()
    {
        try
        {
            string roster = Path.GetFullPath(File.ReadAllText(Path.Combine(CwoPaths.RunEmu, "roster.txt")).Trim(), CwoPaths.RunEmu);
            string id = File.ReadAllText(Path.ChangeExtension(roster, ".active-id")).Trim();
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(roster));
            charRows = doc.RootElement.EnumerateArray()
                .Select(c => $"slot {c.GetProperty("Slot").GetInt32()}: " + (c.TryGetProperty("Name", out var n) ? n.GetString() + " " : "")
                    + $"({c.GetProperty("Id").GetString()})").ToList();
            charStatus = $"{Path.GetFileName(roster)} · active {id} · {charRows.Count} characters";
        }
        catch (Exception ex) { charRows = new(); charStatus = "no roster: " + ex.Message; }
        var now = await Game.CharacterCommandAsync(new(Cwo.Local.CharacterCommand.Status), CancellationToken.None);
        if (now.Ok) charStatus += $" · playing {now.Name}";
    }

    // ----- overlay, relays, loops and the log

    void OverlayShow()
    {
        try { overlayStatus = Reply(Game.OverlayShow("melnozo")); }
        catch (Exception ex) { overlayStatus = ex.Message; }
    }

    void RestartMitm() => Game.EnsureUdpRelays(true);

    void StartMitm() => EnsureMitmRelays();

    void StopMitm() => Game.StopUdpRelays();

    void RestartOffl() => Game.EnsureOfficialLegs(true);

    void StartOffl() => Game.EnsureOfficialLegs(false);

    void StopOffl() => Game.StopUdpRelays(official: true);

    /// <summary>TempRec records the live packets into the temp loop until pressed again.</summary>
    void TempRec()
    {
        if (Game.TempRecActive(MitmPort)) Game.StopTempRec(MitmPort); else Game.StartTempRec(0, MitmPort);
        tempRecActive = Game.TempRecActive(MitmPort);
    }

    /// <summary>Inject loops the temp recording (ending a capture first), or stops the loop.</summary>
    void ToggleInject()
    {
        if (Game.IsInjecting(MitmPort)) { Game.StopInject(MitmPort); return; }
        Game.StopTempRec(MitmPort);
        Game.StartInject(loopSpeed, MitmPort);
    }

    void ClearLog() => Game.ClearLog();
}
