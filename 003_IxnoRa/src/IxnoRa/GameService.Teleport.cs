using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace IxnoRa;

public sealed partial class GameService
{
    // ---- Position cache, cfg watcher and teleport state ----------------------

    private PosInfo? _posCache;
    private long _posCacheAt;
    // Write time (ticks) of the cfg the launch started from; a later write is a game save.
    private long _cameraSaveAtLaunch;
    private FileSystemWatcher? _cfgWatch;
    private bool _cfgWatchKickDone;
    private DateTime _cfgSkipLogAt;
    // MELNOZO_NO_TP_ANCHORS=1 turns the position finder's memory scans off.
    private readonly bool _noTpAnchors = Environment.GetEnvironmentVariable("MELNOZO_NO_TP_ANCHORS") == "1";

    private bool _tpScanning, _tpFinderOn, _tpWritersTried, _tpArenaOk, _tpFreezeActive, _tpCandActive;
    private nint _tpFreezeHandle;
    private int _tpPid, _tpModPid, _tpSeedCopies;
    private long _tpAnchorAddr, _tpHotBase, _tpHotSize, _tpGlobalRva, _tpPosOffset, _tpModBase;
    private string _tpScanPhase = "", _tpBuild = "";
    private DateTime _tpScanAt, _tpLastFind, _tpCaptureAt, _tpCandCfgAt;
    private uint[] _tpSeed = new uint[3];
    private uint[]? _tpCaptureSeed;
    private List<long> _tpAddrs = new(), _tpTriples = new(), _tpIntX = new(), _tpIntY = new(), _tpIntZ = new();
    private List<long> _tpExtraX = new(), _tpExtraY = new(), _tpExtraZ = new(), _tpStruct8 = new(), _tpNorm = new();
    private List<long> _tpCandX = new(), _tpCandY = new(), _tpCandZ = new(), _tpCandD = new();
    private List<TpChain> _tpChains = new();
    private int _tpWatchOn;
    // The hold ("enforcer") loop of the last Set with freeze; null when nothing is held.
    private CancellationTokenSource? _tpHold;

    /// <summary>
    /// GET /api/cwo/teleport: the finder's state as the overlay reads it. arena is the live
    /// frame read, ints/addrs count the int and double copies, seed is the discovery triple,
    /// live reads the first copies now, cfg is last-character.cfg in file order (x y z).
    /// </summary>
    public object TeleportState()
    {
        int pid = TpPid();
        double ax = 0, ay = 0, az = 0;
        bool arenaOk = false;
        try { arenaOk = pid > 0 && TpLivePos(pid, out ax, out ay, out az); } catch { }
        List<long> ix, iy, iz, dbl;
        uint[] seed;
        string phase;
        bool ours, hold;
        lock (_gate)
        {
            ours = pid > 0 && pid == _tpPid;
            ix = _tpIntX.ToList(); iy = _tpIntY.ToList(); iz = _tpIntZ.ToList(); dbl = _tpAddrs.ToList();
            seed = (uint[])_tpSeed.Clone();
            phase = _tpScanPhase;
            hold = _tpHold != null;
        }
        object live = null;
        if (ours && (ix.Count > 0 && iy.Count > 0 && iz.Count > 0 || dbl.Count > 0))
        {
            try
            {
                nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
                if (h != nint.Zero)
                {
                    try
                    {
                        // The int copies first (they follow every step), else the first double triple.
                        if (ix.Count > 0 && iy.Count > 0 && iz.Count > 0)
                        {
                            if (TpPeek(h, ix[0], 4) is { } bx && TpPeek(h, iy[0], 4) is { } by && TpPeek(h, iz[0], 4) is { } bz)
                                live = new { x = BitConverter.ToUInt32(bx, 0), y = BitConverter.ToUInt32(by, 0), z = BitConverter.ToUInt32(bz, 0) };
                        }
                        else if (TpPeek(h, dbl[0], 24) is { } bd)
                            live = new { x = BitConverter.ToDouble(bd, 0), y = BitConverter.ToDouble(bd, 8), z = BitConverter.ToDouble(bd, 16) };
                    }
                    finally { TpCloseHandle(h); }
                }
            }
            catch { }
        }
        var cfg = TpReadCfg();
        return new
        {
            ok = true,
            arena = new { ok = arenaOk, x = ax, y = ay, z = az },
            ints = new { x = ix.Count, y = iy.Count, z = iz.Count },
            addrs = dbl.Count,
            seed = new { x = seed[0], y = seed[1], z = seed[2] },
            live,
            cfg = cfg is { } c ? new { x = c.Item1, y = c.Item2, z = c.Item3 } : null,
            phase,
            hold,
        };
    }

    /// <summary>
    /// POST /api/cwo/teleport and the page's Set/Clear: write x y z (cfg file order) to every
    /// copy the finder holds, or only to the double triple at addr (hex). A missing axis keeps
    /// the current position. freeze keeps rewriting the spot until Clear. With no game memory
    /// to write, the spot goes into last-character.cfg, where the game spawns next.
    /// </summary>
    public object Teleport(double? x, double? y, double? z, bool freeze, bool clear, string addr)
    {
        TpHoldStop();
        if (clear)
        {
            try { LogLine("teleport: hold released"); } catch { }
            return new { ok = true, hold = false };
        }
        double cx = 0, cy = 0, cz = 0;
        if ((x == null || y == null || z == null) && !TpCurrentPos(out cx, out cy, out cz))
            return new { ok = false, error = "no current position for the missing axes" };
        double tx = x ?? cx, ty = y ?? cy, tz = z ?? cz;
        long only = 0;
        if (!string.IsNullOrWhiteSpace(addr))
        {
            string hex = addr.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out only) || only <= 0)
                return new { ok = false, error = "addr must be a hex address" };
        }
        int pid = TpPid();
        int writes = 0;
        if (pid > 0)
        {
            try
            {
                if (only == 0) TpEnsureScanned();
                writes = TpWriteOnce(pid, tx, ty, tz, only);
            }
            catch (Exception ex) { try { LogLine("teleport: memory write failed: " + ex.Message); } catch { } }
        }
        if (writes == 0)
        {
            try { WriteCfgTriple(tx, ty, tz); }
            catch (Exception ex) { return new { ok = false, error = ex.Message }; }
            try { LogLine(FormattableString.Invariant($"teleport: no live copies - cfg set to {tx} {ty} {tz}")); } catch { }
            return new { ok = true, mode = "cfg", x = tx, y = ty, z = tz, writes, hold = false, accepted = false };
        }
        // The anchors now hold the new spot, so it becomes the seed the finder checks against.
        if (only == 0) lock (_gate) { _tpSeed = new[] { (uint)(long)tx, (uint)(long)ty, (uint)(long)tz }; }
        if (freeze) TpHoldStart(pid, tx, ty, tz, only);
        // The arena frame is checked back: the game must keep the spot on two reads.
        bool accepted = !freeze && _tpArenaOk && TpArenaAccept(tx, ty);
        try { LogLine(FormattableString.Invariant($"teleport: wrote {tx} {ty} {tz} to {writes} copies{(freeze ? " (hold)" : "")}")); } catch { }
        return new { ok = true, mode = "memory", x = tx, y = ty, z = tz, writes, hold = freeze, accepted };
    }

    /// <summary>One pass of the writer: doubles to the double triples, ints to the int copies and
    /// spaced triples, and the arena frame with its 32.32 fixed-point mirror. Returns the
    /// number of successful writes.</summary>
    private int TpWriteOnce(int pid, double tx, double ty, double tz, long only)
    {
        List<long> dbl, ix, iy, iz, s8;
        bool arena;
        lock (_gate)
        {
            bool all = only == 0 && _tpPid == pid;
            dbl = only != 0 ? new List<long> { only } : all ? _tpAddrs.ToList() : new List<long>();
            ix = all ? _tpIntX.Concat(_tpExtraX).Distinct().ToList() : new List<long>();
            iy = all ? _tpIntY.Concat(_tpExtraY).Distinct().ToList() : new List<long>();
            iz = all ? _tpIntZ.Concat(_tpExtraZ).Distinct().ToList() : new List<long>();
            s8 = all ? _tpStruct8.ToList() : new List<long>();
            arena = only == 0 && _tpArenaOk && _tpPosOffset > 0;
        }
        byte[] d3 = new byte[24];
        BitConverter.TryWriteBytes(d3.AsSpan(0), tx);
        BitConverter.TryWriteBytes(d3.AsSpan(8), ty);
        BitConverter.TryWriteBytes(d3.AsSpan(16), tz);
        // Truncated toward zero, as the capture reads the cfg.
        byte[] bx = BitConverter.GetBytes((uint)(long)tx), by = BitConverter.GetBytes((uint)(long)ty), bz = BitConverter.GetBytes((uint)(long)tz);
        long arenaBase = 0;
        if (arena && !TpArenaResolve(pid, out arenaBase, out _)) arena = false;
        int n = 0;
        // PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_QUERY_INFORMATION
        nint h = TpOpenProcess(0x0438, false, (uint)pid);
        if (h == nint.Zero) return 0;
        try
        {
            foreach (long a in dbl) if (TpPoke(h, a, d3)) n++;
            foreach (long a in ix) if (TpPoke(h, a, bx)) n++;
            foreach (long a in iy) if (TpPoke(h, a, by)) n++;
            foreach (long a in iz) if (TpPoke(h, a, bz)) n++;
            foreach (long a in s8) if (TpPoke(h, a, bx) & TpPoke(h, a + 8, by) & TpPoke(h, a + 16, bz)) n++;
            if (arena)
            {
                long off = _tpPosOffset;
                // The mirror is found near the frame by the position it holds now.
                if (TpPeek(h, arenaBase + off, 24) is { } cur
                    && TpArenaMirror(h, arenaBase, off, BitConverter.ToDouble(cur, 0), BitConverter.ToDouble(cur, 8), out long mo))
                {
                    byte[] f3 = new byte[24];
                    BitConverter.TryWriteBytes(f3.AsSpan(0), (ulong)(tx * 4294967296.0));
                    BitConverter.TryWriteBytes(f3.AsSpan(8), (ulong)(ty * 4294967296.0));
                    BitConverter.TryWriteBytes(f3.AsSpan(16), (long)(tz * 4294967296.0));
                    if (TpPoke(h, arenaBase + mo, f3)) n++;
                }
                if (TpPoke(h, arenaBase + off, d3)) n++;
            }
        }
        finally { TpCloseHandle(h); }
        return n;
    }

    private void TpHoldStart(int pid, double tx, double ty, double tz, long only)
    {
        var cts = new CancellationTokenSource();
        lock (_gate) { _tpHold = cts; }
        new Thread(() =>
        {
            // Rewrites the spot until Clear or the next Set, or until nothing can be written
            // (the game is gone).
            while (!cts.IsCancellationRequested)
            {
                try { if (TpWriteOnce(pid, tx, ty, tz, only) == 0) break; }
                catch { break; }
                Thread.Sleep(50);
            }
            lock (_gate) { if (_tpHold == cts) _tpHold = null; }
        })
        { IsBackground = true, Name = "tp-hold" }.Start();
    }

    private void TpHoldStop()
    {
        CancellationTokenSource? cts;
        lock (_gate) { cts = _tpHold; _tpHold = null; }
        cts?.Cancel();
    }

    private static bool TpPoke(nint h, long at, byte[] bytes) =>
        TpWrite(h, (nint)at, bytes, bytes.Length, out nint n) && n == bytes.Length;

    /// <summary>len bytes at an address of the game, or null when the read falls short.</summary>
    private static byte[]? TpPeek(nint h, long at, int len)
    {
        var b = new byte[len];
        return TpRead(h, (nint)at, b, len, out int got) && got == len ? b : null;
    }
}
