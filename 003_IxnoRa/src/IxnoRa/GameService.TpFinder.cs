using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxnoRa;

public sealed partial class GameService
{
    // ---- Anchors persisted for the running pid --------------------------------

    /// <summary>Beside teleport-chains.json.</summary>
    private static string TpAnchorPath =>
        Path.Combine(AppContext.BaseDirectory, "teleport-anchors.json");

    /// <summary>
    /// Restore the anchors saved for this pid (a panel restart while the game runs). They must
    /// still read as a live position; returns the int x plus double anchor count, or 0.
    /// </summary>
    private int TpLoadAnchors(int pid)
    {
        try
        {
            if (!File.Exists(TpAnchorPath)) { return 0; }
            var a = JsonSerializer.Deserialize<TpAnchorDto>(File.ReadAllText(TpAnchorPath));
            if (a == null || a.pid != pid || a.seed.Length != 3) { return 0; }
            lock (_gate)
            {
                _tpPid = pid;
                _tpSeed = a.seed;
                _tpIntX = a.x.ToList();
                _tpTriples = a.x.ToList();
                _tpIntY = a.y.ToList();
                _tpIntZ = a.z.ToList();
                _tpAddrs = a.dbl.ToList();
                _tpStruct8 = a.s8.ToList();
                _tpScanAt = a.@when;
            }
            bool live = false;
            try { live = TpVerifyLive(pid); } catch { }
            if (!live)
            {
                lock (_gate) { _tpIntX.Clear(); _tpIntY.Clear(); _tpIntZ.Clear(); _tpTriples.Clear(); _tpAddrs.Clear(); _tpStruct8.Clear(); }
                return 0;
            }
            try { LogLine($"teleport: anchors restored pid={pid} x={_tpIntX.Count} dbl={_tpAddrs.Count}"); } catch { }
            return _tpIntX.Count + _tpAddrs.Count;
        }
        catch { return 0; }
    }

    private void TpSaveAnchors()
    {
        try
        {
            TpAnchorDto a;
            lock (_gate)
            {
                a = new TpAnchorDto
                {
                    pid = _tpPid, @when = DateTime.UtcNow, seed = (uint[])_tpSeed.Clone(),
                    x = _tpIntX.ToArray(), y = _tpIntY.ToArray(), z = _tpIntZ.ToArray(),
                    dbl = _tpAddrs.ToArray(), s8 = _tpStruct8.ToArray(),
                };
            }
            File.WriteAllText(TpAnchorPath, JsonSerializer.Serialize(a));
        }
        catch { }
    }

    // ---- Candidate watcher -------------------------------------------------------

    /// <summary>
    /// Narrow the capture's candidates: on each new game save of the cfg only the copies that
    /// now hold the saved values stay (the stale copies kept the old ones). Once the saved x
    /// or y differs from the seed the survivors are the live copies and become the int anchors;
    /// the watcher then ends.
    /// </summary>
    private void TpStartWatcher()
    {
        if (Interlocked.Exchange(ref _tpWatchOn, 1) == 1) { return; }
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    int pid;
                    DateTime seenAt;
                    List<long> cx, cy, cz, cd;
                    uint[] seed;
                    lock (_gate)
                    {
                        if (!_tpCandActive || _tpPid == 0) { return; }
                        pid = _tpPid; seenAt = _tpCandCfgAt; seed = (uint[])_tpSeed.Clone();
                        cx = _tpCandX.ToList(); cy = _tpCandY.ToList(); cz = _tpCandZ.ToList(); cd = _tpCandD.ToList();
                    }
                    DateTime at = File.GetLastWriteTimeUtc(CwoPaths.LastCharacterCfg);
                    if (at <= seenAt || !CfgHasGameSave() || !CfgHasRealPosition()) { continue; }
                    var cfg = TpReadCfg();
                    if (!cfg.HasValue) { continue; }
                    double fx = cfg.Value.Item1, fy = cfg.Value.Item2, fz = cfg.Value.Item3;
                    uint ux = (uint)(long)fx, uy = (uint)(long)fy, uz = (uint)(long)fz;
                    nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
                    // The game is gone.
                    if (h == nint.Zero) { lock (_gate) { _tpCandActive = false; } return; }
                    try
                    {
                        bool Holds(long a, uint v) => TpPeek(h, a, 4) is { } b && BitConverter.ToUInt32(b, 0) == v;
                        cx = cx.Where(a => Holds(a, ux)).ToList();
                        cy = cy.Where(a => Holds(a, uy)).ToList();
                        cz = cz.Where(a => Holds(a, uz)).ToList();
                        cd = cd.Where(a => TpPeek(h, a, 24) is { } b && Math.Abs(BitConverter.ToDouble(b, 0) - fx) <= 0.5
                            && Math.Abs(BitConverter.ToDouble(b, 8) - fy) <= 0.5).ToList();
                    }
                    finally { TpCloseHandle(h); }
                    bool moved = ux != seed[0] || uy != seed[1];
                    lock (_gate)
                    {
                        if (_tpPid != pid) { return; }
                        _tpCandCfgAt = at;
                        _tpCandX = cx; _tpCandY = cy; _tpCandZ = cz; _tpCandD = cd;
                        if (moved)
                        {
                            _tpIntX = cx.ToList(); _tpTriples = cx.ToList(); _tpIntY = cy.ToList(); _tpIntZ = cz.ToList();
                            if (cd.Count > 0) { _tpAddrs = cd.ToList(); }
                            _tpSeed = new[] { ux, uy, uz };
                            _tpLastFind = DateTime.UtcNow;
                            _tpCandActive = false;
                        }
                    }
                    try { LogLine($"teleport: candidates after save ({ux},{uy},{uz}) x={cx.Count} y={cy.Count} z={cz.Count} dbl={cd.Count}{(moved ? " - live copies kept" : "")}"); } catch { }
                    if (moved) { TpSaveAnchors(); }
                }
            }
            catch { lock (_gate) { _tpCandActive = false; } }
            finally { Interlocked.Exchange(ref _tpWatchOn, 0); }
        })
        { IsBackground = true, Name = "tp-watch" }.Start();
    }

    // ---- Offsets, chains and writers ---------------------------------------------

    /// <summary>
    /// Per game pid: keep the learned arena offsets while they still hold, else learn them from
    /// the tagged frame nearest the hint; a hit latches the arena anchor. Chains saved for this
    /// build are then re-walked, and the first that lands on a position becomes the anchor.
    /// </summary>
    private void TpAutoOffsets(int pid)
    {
        bool was;
        lock (_gate) { was = _tpArenaOk; _tpArenaOk = false; _tpAnchorAddr = 0; }
        bool ok = TpOffsetsValid(pid);
        if (!ok && TpArenaResolve(pid, out long arena, out long global))
        {
            nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (h != nint.Zero)
            {
                try
                {
                    var offs = TpArenaCandidates(h, arena, _tpPosOffset > 0 ? _tpPosOffset : 0xFA867A8);
                    if (offs.Count > 0)
                    {
                        lock (_gate) { _tpGlobalRva = global; _tpPosOffset = offs[0]; }
                        ok = true;
                    }
                }
                finally { TpCloseHandle(h); }
            }
        }
        if (ok)
        {
            lock (_gate) { _tpArenaOk = true; }
            if (!was) { try { LogLine($"teleport: arena anchor pid={pid} global=0x{_tpGlobalRva:X} pos=+0x{_tpPosOffset:X}"); } catch { } }
        }

        string build = TpBuildKey(pid);
        if (build == "") { return; }
        if (build != _tpBuild) { TpLoadChains(build); }
        List<TpChain> chains;
        lock (_gate) { chains = build == _tpBuild ? _tpChains.ToList() : new List<TpChain>(); }
        foreach (var ch in chains)
        {
            long a = TpResolveChain(pid, ch);
            if (a <= 0) { continue; }
            nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (h == nint.Zero) { return; }
            byte[]? b;
            try { b = TpPeek(h, a, 24); }
            finally { TpCloseHandle(h); }
            if (b == null) { continue; }
            bool dbl = TpPlausiblePos(BitConverter.ToDouble(b, 0), BitConverter.ToDouble(b, 8), BitConverter.ToDouble(b, 16));
            bool ints = BitConverter.ToUInt32(b, 0) >= 1_000_000_000 && BitConverter.ToUInt32(b, 4) >= 1_000_000_000
                && BitConverter.ToUInt32(b, 8) < 10_000_000;
            if (!dbl && !ints) { continue; }
            lock (_gate)
            {
                _tpPid = pid;
                _tpAnchorAddr = a;
                if (dbl) { _tpAddrs = new List<long> { a }; }
                else
                {
                    _tpTriples = new List<long> { a }; _tpIntX = new List<long> { a };
                    _tpIntY = new List<long> { a + 4 }; _tpIntZ = new List<long> { a + 8 };
                }
            }
            try { LogLine($"teleport: chain {ch.Module}+0x{ch.Rva:X} -> 0x{a:X} ({(dbl ? "double" : "int")} triple)"); } catch { }
            return;
        }
    }

    /// <summary>
    /// Pointer chains to the first anchor (a double triple, else an int triple): every pointer
    /// in the game module's image that lies at most 512 MB below the anchor gives
    /// module+rva → [ptr] + delta. The 8 with the smallest delta are saved for this build.
    /// </summary>
    private void TpDeriveChain()
    {
        int pid;
        long target;
        lock (_gate)
        {
            pid = _tpPid;
            target = _tpAddrs.Count > 0 ? _tpAddrs[0] : _tpTriples.Count > 0 ? _tpTriples[0] : 0;
        }
        if (pid <= 0 || target <= 0) { return; }
        string build = TpBuildKey(pid);
        if (build == "") { return; }
        string module = build[..build.LastIndexOf(':')];
        var hits = new List<(long Rva, long Delta)>();
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return; }
        try
        {
            if (!TpFindModule(h, module, out long mbase, out long size)) { return; }
            byte[] buf = new byte[0x10000];
            for (long off = 0; off < size && hits.Count < 4096; off += buf.Length)
            {
                int len = (int)Math.Min(buf.Length, size - off);
                if (!TpRead(h, (nint)(mbase + off), buf, len, out int got)) { continue; }
                for (int s = 0; s + 8 <= got; s += 8)
                {
                    long p = BitConverter.ToInt64(buf, s);
                    long delta = target - p;
                    if (p > 0x10000 && delta >= 0 && delta < 0x20000000) { hits.Add((off + s, delta)); }
                }
            }
        }
        finally { TpCloseHandle(h); }
        var chains = hits.OrderBy(c => c.Delta).Take(8)
            .Select(c => new TpChain(module, c.Rva, new[] { 0, (int)c.Delta })).ToList();
        if (chains.Count == 0)
        {
            try { LogLine($"teleport: no static pointer to 0x{target:X} in {module}"); } catch { }
            return;
        }
        lock (_gate) { _tpChains = chains; _tpBuild = build; }
        TpSaveChains(build, chains);
        try { LogLine($"teleport: {chains.Count} chain(s) to 0x{target:X}, nearest {module}+0x{chains[0].Rva:X} +0x{chains[0].Offsets[1]:X}"); } catch { }
    }

    /// <summary>
    /// Opt-in (MELNOZO_TP_WRITERS=1), once per pid: list the game module's instructions that store
    /// to the learned arena frame (x, y or z at [reg+disp32]), grouped by instruction text.
    /// </summary>
    private void TpDiscoverWriters(int pid)
    {
        lock (_gate) { _tpWritersTried = true; }
        long pos = _tpPosOffset;
        string build = TpBuildKey(pid);
        if (pos <= 0 || build == "")
        {
            try { LogLine("teleport: writer discovery skipped - no learned position offset"); } catch { }
            return;
        }
        string module = build[..build.LastIndexOf(':')];
        var found = new Dictionary<string, TpWriter>();
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return; }
        try
        {
            if (!TpFindModule(h, module, out long mbase, out long size)) { return; }
            // 64 KB steps, 16 bytes of overlap so no instruction straddles a boundary unseen.
            byte[] buf = new byte[0x10010];
            for (long off = 0; off < size; off += 0x10000)
            {
                int len = (int)Math.Min(buf.Length, size - off);
                if (!TpRead(h, (nint)(mbase + off), buf, len, out int got)) { continue; }
                for (int s = 0; s < Math.Min(got, 0x10000); s++)
                {
                    if (!TpDecodeStore(buf, s, got, out int disp, out string reg, out string insn)) { continue; }
                    long d = disp - pos;
                    if (d != 0 && d != 8 && d != 16) { continue; }
                    found[insn] = found.TryGetValue(insn, out var w) ? w with { Hits = w.Hits + 1 }
                        : new TpWriter(module, off + s, disp, reg, insn, 1);
                }
            }
        }
        finally { TpCloseHandle(h); }
        try
        {
            if (found.Count == 0) { LogLine($"teleport: no writers of +0x{pos:X} in {module}"); }
            foreach (var w in found.Values.OrderByDescending(w => w.Hits).Take(16))
                LogLine($"teleport: writer {w.Module}+0x{w.Rva:X} {w.Insn} sites={w.Hits}");
        }
        catch { }
    }

    private static readonly string[] TpRegs =
        { "rax", "rcx", "rdx", "rbx", "rsp", "rbp", "rsi", "rdi", "r8", "r9", "r10", "r11", "r12", "r13", "r14", "r15" };

    /// <summary>
    /// Decode a store to [base+disp32] at b[s]: movsd m64, xmm (F2 [REX] 0F 11), vmovsd (VEX
    /// F2 0F 11) or mov m64, r64 (REX.W 89). Other forms give false.
    /// </summary>
    private static bool TpDecodeStore(byte[] b, int s, int n, out int disp, out string reg, out string insn)
    {
        disp = 0; reg = insn = "";
        int i = s, rex = 0;
        string op;
        bool xmm = true;
        if (b[i] == 0xF2)
        {
            i++;
            if (i < n && (b[i] & 0xF0) == 0x40) { rex = b[i++]; }
            if (i + 2 > n || b[i] != 0x0F || b[i + 1] != 0x11) { return false; }
            i += 2; op = "movsd";
        }
        // VEX keeps R (and B in the 3-byte form) inverted.
        else if (b[i] == 0xC5 && i + 3 <= n && (b[i + 1] & 3) == 3 && b[i + 2] == 0x11)
        { rex = (~b[i + 1] >> 5) & 4; i += 3; op = "vmovsd"; }
        else if (b[i] == 0xC4 && i + 4 <= n && (b[i + 1] & 0x1F) == 1 && (b[i + 2] & 3) == 3 && b[i + 3] == 0x11)
        { rex = ((~b[i + 1] >> 5) & 4) | ((~b[i + 1] >> 5) & 1); i += 4; op = "vmovsd"; }
        else if ((b[i] & 0xF8) == 0x48 && i + 2 <= n && b[i + 1] == 0x89) { rex = b[i]; i += 2; op = "mov"; xmm = false; }
        else { return false; }
        if (i >= n) { return false; }
        int m = b[i++];
        // mod 10: [base + disp32]; rm 100 takes the base from the SIB byte.
        if (m >> 6 != 2) { return false; }
        int rm = m & 7;
        if (rm == 4) { if (i >= n) { return false; } rm = b[i++] & 7; }
        if (i + 4 > n) { return false; }
        disp = BitConverter.ToInt32(b, i);
        int r = ((m >> 3) & 7) | ((rex & 4) << 1);
        reg = TpRegs[rm | ((rex & 1) << 3)];
        insn = $"{op} [{reg}+0x{disp:X}], {(xmm ? "xmm" + r : TpRegs[r])}";
        return true;
    }

    /// <summary>Base and SizeOfImage of a loaded module by file name (case-insensitive).</summary>
    private static bool TpFindModule(nint h, string name, out long mbase, out long size)
    {
        mbase = size = 0;
        var mods = new nint[512];
        if (!TpEnumMods(h, mods, (uint)(nint.Size * 512), out uint needed)) { return false; }
        for (int i = 0; i < Math.Min((int)(needed / (uint)nint.Size), 512); i++)
        {
            var sb = new StringBuilder(260);
            TpModBaseName(h, mods[i], sb, 260);
            if (!string.Equals(sb.ToString(), name, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (!TpModInfoOf(h, mods[i], out TpModInfo mi, (uint)Marshal.SizeOf<TpModInfo>())) { return false; }
            mbase = mods[i].ToInt64();
            size = mi.Size;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The arena: the pointer at the cubeworld- module's base + global (learned, else the
    /// 0x57DEC0 default). False when it is null or below 0x10000.
    /// </summary>
    private bool TpArenaResolve(int pid, out long arenaBase, out long global)
    {
        arenaBase = 0;
        global = _tpGlobalRva > 0 ? _tpGlobalRva : 0x57DEC0;
        long modBase;
        lock (_gate) { modBase = _tpModPid == pid ? _tpModBase : 0; }
        if (modBase == 0)
        {
            using (var p = Process.GetProcessById(pid))
                modBase = p.Modules.Cast<ProcessModule>()
                    .FirstOrDefault(m => (m.ModuleName ?? "").StartsWith("cubeworld-", StringComparison.OrdinalIgnoreCase))
                    ?.BaseAddress.ToInt64() ?? 0;
            if (modBase == 0) { return false; }
            lock (_gate) { _tpModPid = pid; _tpModBase = modBase; }
        }
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return false; }
        try
        {
            if (TpPeek(h, modBase + global, 8) is not { } b) { return false; }
            arenaBase = BitConverter.ToInt64(b, 0);
            return arenaBase > 0x10000;
        }
        finally { TpCloseHandle(h); }
    }

    // ---- Capture scan --------------------------------------------------------------

    /// <summary>The region that held the last anchor: it contains the remembered base.</summary>
    private static bool TpIsHotRegion((long Base, long Size) region, long hotBase) =>
        hotBase >= region.Base && hotBase < region.Base + region.Size;

    /// <summary>
    /// The capture's parallel sweep for the cfg position: every uint equal to x or y (bagX,
    /// bagY; 4096 each), z only inside a packed [x][y][z] or 8-byte spaced triple (bagZ), the
    /// spaced triples themselves (bagStruct), double triples with x, y within 0.5 and z within
    /// 0.001 (bagDouble) and x/2^32, y/2^32 doubles within half a unit (bagNorm); 256 of each
    /// of the last three. 16 MB reads with 32 bytes of overlap; stops after 20 s.
    /// </summary>
    private void TpScanCaptureRegions(List<(long Base, long Size)> regions, nint h, ParallelOptions opts,
        uint ux, uint uy, uint uz, double cx, double cy, double cz, double nx, double ny, Stopwatch sw,
        ConcurrentBag<long> bagX, ConcurrentBag<long> bagY, ConcurrentBag<long> bagZ,
        ConcurrentBag<long> bagStruct, ConcurrentBag<long> bagDouble, ConcurrentBag<long> bagNorm)
    {
        const double Unit = 4294967296.0;
        Parallel.ForEach(regions, opts, (r, state) =>
        {
            for (long off = 0; off < r.Size; off += 0x1000000)
            {
                if (sw.Elapsed.TotalSeconds > 20) { state.Stop(); return; }
                int len = (int)Math.Min(0x1000020L, r.Size - off);
                byte[] buf = new byte[len];
                if (!TpRead(h, (nint)(r.Base + off), buf, len, out int got) || got < 24) { continue; }
                uint U(int o) => BitConverter.ToUInt32(buf, o);
                double D(int o) => BitConverter.ToDouble(buf, o);
                // A hit counts in the chunk it starts in, so the overlap adds no duplicates.
                for (int s = 0; s < Math.Min(got, 0x1000000) && s + 4 <= got; s += 4)
                {
                    long at = r.Base + off + s;
                    uint v = U(s);
                    if (v == ux)
                    {
                        if (bagX.Count < 4096) { bagX.Add(at); }
                        if (s + 20 <= got && U(s + 8) == uy && U(s + 16) == uz && bagStruct.Count < 256) { bagStruct.Add(at); }
                    }
                    if (v == uy && bagY.Count < 4096) { bagY.Add(at); }
                    // The height alone matches almost anywhere.
                    if (v == uz && bagZ.Count < 4096
                        && ((s >= 8 && U(s - 8) == ux && U(s - 4) == uy) || (s >= 16 && U(s - 16) == ux && U(s - 8) == uy)))
                        bagZ.Add(at);
                    if (s + 24 > got) { continue; }
                    double d = D(s);
                    if (Math.Abs(d - cx) <= 0.5)
                    {
                        if (Math.Abs(D(s + 8) - cy) <= 0.5 && Math.Abs(D(s + 16) - cz) <= 0.001 && bagDouble.Count < 256) { bagDouble.Add(at); }
                    }
                    else if (Math.Abs(d - nx) * Unit <= 0.5 && Math.Abs(D(s + 8) - ny) * Unit <= 0.5 && bagNorm.Count < 256)
                        bagNorm.Add(at);
                }
            }
        });
    }

    /// <summary>Thread ids of the game process.</summary>
    private static IEnumerable<uint> TpThreadIds(uint pid)
    {
        using var p = Process.GetProcessById((int)pid);
        return p.Threads.Cast<ProcessThread>().Select(t => (uint)t.Id).ToList();
    }
}
