using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Win32;
using MELNOZO;
using System.Windows.Forms;

namespace IxnoRa;

public sealed partial class GameService
{
    // Full scan for the position anchor: pause the game, collect the
    // committed private regions, count plausible (x,y,z) int triples that
    // also appear as doubles, take the most repeated one as the seed and
    // then collect every address that holds it.
    private int TpEnsureScannedCore(bool force = false)
    {
        int pid = TpPid();
        if (pid <= 0) { return -1; }
        lock (_gate)
        {
            // A latched arena anchor wins over every cached or scanned result.
            if (_tpArenaOk) { return 1; }
            if (!force && pid == _tpPid && _tpAnchorAddr > 0) { return 1; }
            if (!force && pid == _tpPid && (_tpTriples.Count > 0 || _tpAddrs.Count > 0))
                return _tpTriples.Count + _tpAddrs.Count;
        }
        // Anchors persisted for this pid are tried before any memory scan, unless force is set.
        if (!force && TpLoadAnchors(pid) > 0) { return _tpIntX.Count + _tpAddrs.Count; }
        if (TpCaptureFromCfg(pid) > 0) { return _tpIntX.Count; }
        // Without a cfg resolver nothing can be scanned yet. The watcher is armed and 0 means try
        // later.
        if (!CfgResolverReady()) { ArmCfgWatcher(); return 0; }

        var sw = Stopwatch.StartNew();
        // Suspend the game so the scan sees one consistent snapshot.
        nint fh = TpOpenProcess(0x0C30, false, (uint)pid);
        if (fh != nint.Zero)
        {
            try
            {
                if (NtSuspendProcess(fh) == 0)
                {
                    _tpFreezeHandle = fh;
                    _tpFreezeActive = true;
                    try { LogLine("teleport: game paused for a consistent scan"); } catch { }
                }
            }
            catch { }
            // The handle is closed here only when suspending failed. On success it stays in
            // _tpFreezeHandle.
            if (!_tpFreezeActive) { try { TpCloseHandle(fh); } catch { } }
        }

        var regions = new List<(long Base, long Size)>();
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return -1; }
        try
        {
            long addr = 0;
            int guard = 0;
            int mbiSize = Marshal.SizeOf<TpMbi>();
            do
            {
                if (TpVirtualQueryEx(h, (nint)addr, out TpMbi mbi, (uint)mbiSize) == 0) { break; }
                // Stops after 8000 regions. A zero size or an address overflow also ends the walk.
                if (guard++ >= 8000) { break; }
                long rb = mbi.BaseAddress.ToInt64();
                long rs = mbi.RegionSize.ToInt64();
                if (rs <= 0 || rb + rs <= rb) { break; }
                // Committed private memory up to 256MB, neither guarded nor no-access.
                if (rb != 0 && mbi.State == 0x1000 && mbi.Type == 0x20000 && rs <= 0x10000000
                    && (mbi.Protect & 0x100) == 0 && (mbi.Protect & 0xFF) != 1)
                    regions.Add((rb, rs));
                addr = rb + rs;
            } while (addr >= 0 && addr <= 0x7FFFFFFFFFFF);
        }
        finally { TpCloseHandle(h); }
        if (regions.Count == 0) { return -1; }

        // A remembered hot region narrows the scan to that one block.
        bool hotOnly = false;
        long hotBase = 0, hotSize = 0;
        lock (_gate)
        {
            if (_tpHotBase > 0 && _tpHotSize > 0) { hotBase = _tpHotBase; hotSize = _tpHotSize; }
        }
        if (hotBase > 0)
        {
            regions.Clear();
            regions.Add((hotBase, hotSize));
            hotOnly = true;
        }

        // Uses between 1 and 6 workers and leaves one processor free.
        int workers = Math.Max(1, Math.Min(6, Environment.ProcessorCount - 1));
        var counts = new Dictionary<string, int>();
        var dkeys = new HashSet<string>();
        object mergeLock = new object();
        Parallel.For(0, workers, w =>
        {
            var local = new Dictionary<string, int>();
            var localD = new HashSet<string>();
            nint ph = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (ph == nint.Zero) { return; }
            try
            {
                // Worker w takes regions w, w+workers, w+2·workers and so on, so no two workers
                // read the same region.
                for (int r = w; r < regions.Count; r += workers)
                {
                    var (rb, rs) = regions[r];
                    // At most 32MB is read per region, so the tail of a larger region (up to
                    // 256MB) is not scanned.
                    int len = (int)Math.Min(rs, 0x2000000);
                    byte[] buf = new byte[len];
                    if (!TpRead(ph, (nint)rb, buf, len, out int got) || got <= 24) { continue; }
                    // Large x and y with a small z, as uints on a 4-byte stride.
                    for (int o = 0; o + 12 <= got; o += 4)
                    {
                        uint x = BitConverter.ToUInt32(buf, o);
                        if (x < 1_000_000_000) { continue; }
                        uint y = BitConverter.ToUInt32(buf, o + 4);
                        if (y < 1_000_000_000) { continue; }
                        uint z = BitConverter.ToUInt32(buf, o + 8);
                        if (z >= 10_000_000) { continue; }
                        string key = x + ":" + y + ":" + z;
                        if (local.TryGetValue(key, out int seen)) { local[key] = seen + 1; }
                        else if (local.Count < 20000) { local[key] = 1; }
                    }
                    // The same kind of triple stored as doubles on an 8-byte stride.
                    for (int o = 0; o + 24 <= got; o += 8)
                    {
                        double dx = BitConverter.ToDouble(buf, o);
                        if (dx <= 1e9 || dx >= 4294967296.0) { continue; }
                        double dy = BitConverter.ToDouble(buf, o + 8);
                        if (dy <= 1e9 || dy >= 4294967296.0) { continue; }
                        double dz = BitConverter.ToDouble(buf, o + 16);
                        if (dz < 0 || dz >= 1e7) { continue; }
                        // Rounded doubles use the same "x:y:z" format as the int keys, so dkeys
                        // lookups line up. For example, 1234567890.4 becomes 1234567890.
                        localD.Add(((ulong)(long)Math.Round(dx)) + ":" + ((ulong)(long)Math.Round(dy))
                            + ":" + ((ulong)(long)Math.Round(dz)));
                    }
                }
            }
            catch { }
            finally { TpCloseHandle(ph); }
            lock (mergeLock)
            {
                foreach (var kv in local)
                    counts[kv.Key] = counts.TryGetValue(kv.Key, out int prev) ? prev + kv.Value : kv.Value;
                foreach (string k in localD) { dkeys.Add(k); }
            }
        });

        var cfg = TpReadCfg();
        string cfgKey = cfg.HasValue
            ? (uint)(long)cfg.Value.Item1 + ":" + (uint)(long)cfg.Value.Item2 + ":" + (uint)(long)cfg.Value.Item3
            : null;
        uint[] seed = null;
        int copies = 0;
        foreach (var kv in counts)
        {
            // The seed must also have been seen as a double triple. The most repeated key wins; on
            // a tie the first key met in dictionary order stays.
            if (dkeys.Contains(kv.Key) && !TpSentinel(kv.Key) && kv.Value > copies)
            {
                copies = kv.Value;
                seed = TpParseKey(kv.Key);
            }
        }
        if (seed == null && cfgKey != null && counts.ContainsKey(cfgKey) && !TpSentinel(cfgKey))
        {
            seed = TpParseKey(cfgKey);
            copies = counts[cfgKey];
        }
        // As a last resort the cfg values become the seed even if they never appeared in memory.
        if (seed == null && cfg.HasValue)
            seed = new uint[] { (uint)(long)cfg.Value.Item1, (uint)(long)cfg.Value.Item2, (uint)(long)cfg.Value.Item3 };
        // No seed at all falls back to the cfg-doubles scan.
        if (seed == null) { return TpEnsureScannedCfg(force); }

        var triples = new List<long>();
        var triples8 = new List<long>();
        var doubles = new List<long>();
        var xAll = new List<long>();
        var yAll = new List<long>();
        var zAll = new List<long>();
        Parallel.For(0, workers, w =>
        {
            var lt = new List<long>();
            var lt8 = new List<long>();
            var ld = new List<long>();
            var lx = new List<long>();
            var ly = new List<long>();
            var lz = new List<long>();
            nint ph = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (ph == nint.Zero) { return; }
            try
            {
                for (int r = w; r < regions.Count; r += workers)
                {
                    var (rb, rs) = regions[r];
                    int len = (int)Math.Min(rs, 0x2000000);
                    byte[] buf = new byte[len];
                    if (!TpRead(ph, (nint)rb, buf, len, out int got) || got <= 24) { continue; }
                    for (int o = 0; o + 4 <= got; o += 4)
                    {
                        uint v = BitConverter.ToUInt32(buf, o);
                        long at = rb + o;
                        if (v == seed[0])
                        {
                            if (lx.Count < 4096) { lx.Add(at); }
                            // Packed [x][y][z].
                            if (o + 12 <= got && BitConverter.ToUInt32(buf, o + 4) == seed[1]
                                && BitConverter.ToUInt32(buf, o + 8) == seed[2] && lt.Count < 512)
                                lt.Add(at);
                            // Spaced at 8 bytes: x, y at +8, z at +16.
                            if (o + 20 <= got && BitConverter.ToUInt32(buf, o + 8) == seed[1]
                                && BitConverter.ToUInt32(buf, o + 16) == seed[2] && lt8.Count < 512)
                                lt8.Add(at);
                        }
                        else if (v == seed[1])
                        {
                            if (ly.Count < 4096) { ly.Add(at); }
                        }
                        else if (v == seed[2] && lz.Count < 16384)
                        {
                            lz.Add(at);
                        }
                    }
                    // Doubles close to the seed, only in the large regions.
                    if (rs < 0x2000000) { continue; }
                    for (int o = 0; o + 24 <= got; o += 4)
                    {
                        double dx = BitConverter.ToDouble(buf, o);
                        double dy = BitConverter.ToDouble(buf, o + 8);
                        double dz = BitConverter.ToDouble(buf, o + 16);
                        // x and y must be within 64 of the seed, and z must lie in (0, 100000].
                        if (Math.Abs(dx - seed[0]) > 64 || Math.Abs(dy - seed[1]) > 64 || dz <= 0 || dz > 100000)
                            continue;
                        ld.Add(rb + o);
                    }
                }
            }
            catch { }
            finally { TpCloseHandle(ph); }
            lock (mergeLock)
            {
                // Caps are checked before AddRange, so a merged list can overshoot by up to one
                // worker's batch, for example 511 + 512.
                if (triples.Count < 512) { triples.AddRange(lt); }
                if (triples8.Count < 512) { triples8.AddRange(lt8); }
                if (doubles.Count < 128) { doubles.AddRange(ld); }
                if (xAll.Count < 8192) { xAll.AddRange(lx); }
                if (yAll.Count < 8192) { yAll.AddRange(ly); }
                if (zAll.Count < 32768) { zAll.AddRange(lz); }
            }
        });

        // The hot region is forgotten only when it was the sole region scanned.
        if (triples.Count + triples8.Count + doubles.Count == 0 && hotOnly)
        {
            // The remembered hot region no longer holds the seed: forget it.
            lock (_gate) { _tpHotBase = 0; _tpHotSize = 0; }
            return 0;
        }
        if (triples.Count + triples8.Count + doubles.Count == 0) { return TpEnsureScannedCfg(force); }
        // Confirmation needs at least two int triples, packed or spaced, or one double triple.
        // Otherwise the find time is stamped and 0 is returned so the caller retries.
        if (triples.Count + triples8.Count < 2 && doubles.Count < 1)
        {
            try { LogLine($"teleport: unconfirmed ({seed[0]},{seed[1]},{seed[2]}) "
                + $"triples={triples.Count} dbl={doubles.Count} - rescanning"); } catch { }
            lock (_gate) { _tpLastFind = DateTime.UtcNow; }
            return 0;
        }

        var packed = triples.Distinct().ToList();
        var spaced = triples8.Distinct().ToList();
        var intX = packed.Take(512).Concat(spaced.Take(512)).ToList();
        // Packed triples put y at +4 and z at +8; spaced triples put them at +8 and +16. For
        // example, packed at A gives y at A+4 and z at A+8, while spaced at B gives y at B+8 and z
        // at B+16.
        var intY = packed.Select(a => a + 4).Concat(spaced.Select(a => a + 8)).ToList();
        var intZ = packed.Select(a => a + 8).Concat(spaced.Select(a => a + 16)).ToList();
        long[] anchors = intX.Concat(intY).ToArray();
        var extraX = xAll.Distinct().Where(a => !intX.Contains(a)).Take(4096).ToList();
        var extraY = yAll.Distinct().Where(a => !intY.Contains(a)).Take(4096).ToList();
        // z addresses are kept only when the seed z exceeds 64, and only if they lie within 64
        // bytes of an x or y anchor.
        var extraZ = seed[2] > 64
            ? zAll.Distinct()
                .Where(a => !intZ.Contains(a) && anchors.Any(t => Math.Abs(t - a) <= 64))
                .Take(2048).ToList()
            : new List<long>();
        var dbl = doubles.Distinct().Take(24).ToList();
        lock (_gate)
        {
            _tpPid = pid;
            _tpScanAt = DateTime.UtcNow;
            _tpLastFind = DateTime.UtcNow;
            _tpAddrs = dbl;
            _tpTriples = intX;
            _tpIntX = intX;
            _tpIntY = intY;
            _tpIntZ = intZ;
            _tpExtraX = extraX;
            _tpExtraY = extraY;
            _tpExtraZ = extraZ;
            _tpSeed = seed;
            _tpSeedCopies = copies;
        }
        TpSaveAnchors();
        try { LogLine($"teleport: found pid={pid} ints=({seed[0]},{seed[1]},{seed[2]}) "
            + $"triples={intX.Count} dbl={dbl.Count} in {sw.Elapsed.TotalSeconds:F1}s"); } catch { }
        return intX.Count + dbl.Count;
    }

    // Fallback: find the cfg position stored as three adjacent doubles
    // around the y value.
    private int TpEnsureScannedCfg(bool force = false)
    {
        int pid = TpPid();
        if (pid <= 0) { return -1; }
        lock (_gate)
        {
            // A non-forced call reuses the addresses already found for the same pid.
            if (!force && pid == _tpPid && _tpAddrs.Count > 0) { return _tpAddrs.Count; }
        }
        if (!CfgResolverReady()) { ArmCfgWatcher(); return -1; }
        var cfg = TpReadCfg();
        if (!cfg.HasValue) { return -1; }
        var (cx, cy, cz) = cfg.Value;
        // Matching is on raw bit patterns, so the doubles must be exactly equal, not merely close.
        long xBits = BitConverter.DoubleToInt64Bits(cx);
        long zBits = BitConverter.DoubleToInt64Bits(cz);
        byte[] yBytes = BitConverter.GetBytes(cy);
        var found = new List<long>();
        nint h = TpOpenProcess(0x0438, false, (uint)pid);
        if (h == nint.Zero) { return -1; }
        try
        {
            long addr = 0;
            int guard = 0;
            int mbiSize = Marshal.SizeOf<TpMbi>();
            do
            {
                if (TpVirtualQueryEx(h, (nint)addr, out TpMbi mbi, (uint)mbiSize) == 0) { break; }
                if (guard++ >= 8000) { break; }
                long rb = mbi.BaseAddress.ToInt64();
                long rs = mbi.RegionSize.ToInt64();
                if (rs <= 0 || rb + rs <= rb) { break; }
                if (rb != 0 && mbi.State == 0x1000 && mbi.Type == 0x20000 && rs <= 0x10000000
                    && (mbi.Protect & 0x100) == 0 && (mbi.Protect & 0xFF) != 1)
                {
                    int len = (int)Math.Min(rs, 0x2000000);
                    byte[] buf = new byte[len];
                    if (TpRead(h, (nint)rb, buf, len, out int got) && got > 32)
                    {
                        var span = new ReadOnlySpan<byte>(buf, 0, got);
                        int from = 0;
                        while (found.Count < 64)
                        {
                            int idx = span.Slice(from).IndexOf(yBytes);
                            if (idx < 0) { break; }
                            int at = from + idx;
                            int xOff = int.MinValue, zOff = int.MinValue;
                            // Searches ±24 bytes in 8-byte steps around each y hit, and keeps only
                            // the first offset where x or z matches.
                            foreach (int d in new[] { -24, -16, -8, 8, 16, 24 })
                            {
                                int p = at + d;
                                if (p < 0 || p + 8 > got) { continue; }
                                long bits = BitConverter.ToInt64(buf, p);
                                if (bits == xBits && xOff == int.MinValue) { xOff = d; }
                                if (bits == zBits && zOff == int.MinValue) { zOff = d; }
                            }
                            // x and z must land in different slots. When cx equals cz, both take
                            // the same first offset, so the hit is rejected.
                            if (xOff != int.MinValue && zOff != int.MinValue && xOff != zOff)
                                found.Add(rb + at + Math.Min(Math.Min(xOff, zOff), 0));
                            // Resumes 8 bytes past the hit. The 64-entry cap on found counts
                            // across all regions, not per region.
                            from = at + 8;
                        }
                    }
                }
                addr = rb + rs;
            } while (addr >= 0 && addr <= 0x7FFFFFFFFFFF);
        }
        finally { TpCloseHandle(h); }
        // Replaces the addresses even when found is empty, which clears the cache.
        lock (_gate)
        {
            _tpPid = pid;
            _tpAddrs = found;
            _tpScanAt = DateTime.UtcNow;
        }
        try { LogLine($"teleport: scanned pid={pid} cfg=({cx},{cy},{cz}) addrs={found.Count}"); } catch { }
        return found.Count;
    }

    private void TpFinderStart()
    {
        lock (_gate) { if (_tpFinderOn) { return; } _tpFinderOn = true; }
        // Poll and scan on a steady cadence.
        new Thread(() =>
        {
            int scanPid = 0; // pid the last scan ran against; rescan on change
            long verifyAt = 0; // tick of the last liveness check (ms)
            double[] lastCfg = null; // last seen (x,y,z), to notice a move
            while (true)
            {
                try
                {
                    int pid = TpPid();
                    if (pid > 0)
                    {
                        // New process: reset the writer bookkeeping and
                        // re-derive the offsets for it.
                        if (pid != scanPid)
                        {
                            lock (_gate) { _tpWritersTried = false; _tpScanPhase = ""; }
                            lastCfg = null;
                            try { TpAutoOffsets(pid); } catch { }
                        }
                        System.Nullable<(double, double, double)> ti = TpReadCfg();
                        // The first read after a reset always counts as a move, because lastCfg is
                        // null.
                        bool crossed = ti.HasValue && (lastCfg == null
                            || ti.Value.Item1 != lastCfg[0]
                            || ti.Value.Item2 != lastCfg[1]
                            || ti.Value.Item3 != lastCfg[2]);
                        if (crossed && ti.HasValue)
                            lastCfg = new double[]
                                { ti.Value.Item1, ti.Value.Item2, ti.Value.Item3 };
                        bool have;
                        bool cfgStale = false;
                        lock (_gate)
                        {
                            have = _tpPid == pid
                                && (_tpTriples.Count > 0 || _tpAddrs.Count > 0);
                            // A zero seed x means no seed is set yet, so staleness is not judged.
                            if (ti.HasValue && _tpSeed[0] != 0)
                            {
                                long dx = Math.Abs((long)(uint)(long)ti.Value.Item1
                                    - (long)_tpSeed[0]);
                                long dy = Math.Abs((long)(uint)(long)ti.Value.Item2
                                    - (long)_tpSeed[1]);
                                // The cfg counts as stale once x or y drifts more than 200000 from
                                // the seed.
                                cfgStale = dx > 200000 || dy > 200000;
                            }
                        }
                        // An anchor already latched by the arena reader is
                        // authoritative: don't rescan over it.
                        bool arena;
                        lock (_gate) { arena = _tpArenaOk; }
                        bool need;
                        // Rescan on a new pid, on a missing anchor, or when the cfg both changed
                        // and drifted far from the seed.
                        lock (_gate) { need = !arena && (pid != scanPid || !have || (cfgStale && crossed)); }
                        if (need)
                        {
                            if (crossed) { lock (_gate) { _tpScanPhase = "getting position..."; } }
                            // Forced, so every cache and stored anchor is bypassed.
                            int found = TpEnsureScanned(true);
                            if (found > 0)
                            {
                                // scanPid advances only on success, so a failed scan is retried on
                                // the next 1.5s tick.
                                scanPid = pid;
                                lock (_gate) { _tpScanPhase = ""; }
                                try { LogLine($"teleport: anchor ready pid={pid} addrs={found}"
                                    + (crossed ? " (fresh cfg write)" : "")); } catch { }
                                try { TpDeriveChain(); } catch { }
                                // Movement writer discovery is opt-in via the
                                // environment, once per pid.
                                try
                                {
                                    if (Environment.GetEnvironmentVariable("MELNOZO_TP_WRITERS") == "1" && !_tpWritersTried)
                                        TpDiscoverWriters(pid);
                                }
                                catch { }
                            }
                            else if (crossed)
                                lock (_gate) { _tpScanPhase = "stand still"; }
                        }
                        else if (Environment.TickCount64 - verifyAt > 15000)
                        {
                            // Revalidate the anchor every 15s; drop it and
                            // rescan when it no longer reads as a position.
                            verifyAt = Environment.TickCount64;
                            if (!TpVerifyLive(pid))
                            {
                                lock (_gate)
                                {
                                    _tpIntX.Clear();
                                    _tpIntY.Clear();
                                    _tpIntZ.Clear();
                                    _tpTriples.Clear();
                                    _tpAddrs.Clear();
                                }
                                // Resetting scanPid makes the next tick treat the pid as new and
                                // rescan.
                                scanPid = 0;
                            }
                        }
                    }
                    else
                    {
                        // No game process: drop every address so nothing stale is read after a
                        // restart.
                        lock (_gate)
                        {
                            _tpIntX.Clear();
                            _tpIntY.Clear();
                            _tpIntZ.Clear();
                            _tpTriples.Clear();
                            if (_tpAddrs.Count > 0) { _tpAddrs.Clear(); }
                            _tpPid = 0;
                        }
                    }
                }
                catch { }
                Thread.Sleep(1500);
            }
        })
        { IsBackground = true, Name = "tp-finder" }.Start();
    }

    // Liveness check of the current anchor: an int triple must still read
    // as a plausible position near the seed; a double-only anchor must
    // still agree with the cfg position.
    private bool TpVerifyLive(int pid)
    {
        long probe;
        uint[] seed;
        bool doubleAnchor;
        int step;
        lock (_gate)
        {
            // The double anchor is used only when no int triple exists.
            doubleAnchor = _tpTriples.Count == 0 && _tpAddrs.Count > 0;
            probe = _tpTriples.Count > 0 ? _tpTriples[0]
                : (_tpAddrs.Count > 0 ? _tpAddrs[0] : 0);
            // Copied under the lock so the seed can be read after the lock is released.
            seed = (uint[])_tpSeed.Clone();
            // A spaced triple puts its y at +8 and z at +16, a packed one at +4 and +8.
            step = _tpIntY.Count > 0 && _tpIntY[0] == probe + 8 ? 8 : 4;
        }
        if (probe <= 0) { return false; }
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return false; }
        try
        {
            if (doubleAnchor)
            {
                // Double anchor: compare against the cfg position, or the seed without one.
                byte[] b3 = new byte[24];
                if (!TpRead(h, (nint)probe, b3, 24, out int d3) || d3 != 24) { return false; }
                var cfg3 = TpReadCfg();
                double tx = seed[0], ty = seed[1];
                if (cfg3.HasValue) { tx = cfg3.Value.Item1; ty = cfg3.Value.Item2; }
                double vx = BitConverter.ToDouble(b3, 0), vy = BitConverter.ToDouble(b3, 8);
                // Values at or below 1e6 cannot be a position, whatever the target.
                if (vx <= 1e6 || vy <= 1e6) { return false; }
                // Uses the same 200000 tolerance as the finder's staleness check.
                return Math.Abs(vx - tx) < 200000 && Math.Abs(vy - ty) < 200000;
            }
            byte[] b = new byte[2 * step + 4];
            if (!TpRead(h, (nint)probe, b, b.Length, out int d) || d != b.Length) { return false; }
            uint vix = BitConverter.ToUInt32(b, 0), viy = BitConverter.ToUInt32(b, step),
                viz = BitConverter.ToUInt32(b, 2 * step);
            if (vix < 1_000_000_000 || viy < 1_000_000_000 || viz >= 10_000_000) { return false; }
            // x must stay within 50,000,000 of the seed.
            if (seed[0] != 0 && Math.Abs((long)vix - (long)seed[0]) > 50_000_000)
                return false; // dead, or cfg belongs to another process
            return true;
        }
        catch { return false; }
        finally { TpCloseHandle(h); }
    }

    /// <summary>
    /// Returns null when no cfg position can be read.
    /// </summary>
    public double[] CfgTriple()
    {
        var t = TpReadCfg();
        return t.HasValue ? new double[] { t.Value.Item1, t.Value.Item2, t.Value.Item3 } : null;
    }


    // ---- Persisted chains ----------------------------------------

    private static string TpChainPath =>
        Path.Combine(AppContext.BaseDirectory, "teleport-chains.json");

    // Build identity: module file name + SizeOfImage. A game update changes
    // the layout, so a cached chain must never mix with a different build.
    private string TpBuildKey(int pid)
    {
        try
        {
            var mods = new nint[512];
            nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
            if (h == nint.Zero) { return ""; }
            try
            {
                if (!TpEnumMods(h, mods, (uint)(nint.Size * 512), out uint needed)) { return ""; }
                // needed is in bytes, so dividing by the pointer size gives the module count,
                // capped at the 512 slots.
                int count = (int)(needed / (uint)nint.Size);
                for (int i = 0; i < Math.Min(count, 512); i++)
                {
                    var sb = new StringBuilder(260);
                    TpModBaseName(h, mods[i], sb, 260);
                    string nm = sb.ToString();
                    if (nm.EndsWith("cubeworld-avx2.dll", StringComparison.OrdinalIgnoreCase)
                        || nm.EndsWith("cubeworld.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        if (TpModInfoOf(h, mods[i], out TpModInfo mi, (uint)Marshal.SizeOf<TpModInfo>()))
                            return nm.ToLowerInvariant() + ":" + mi.Size;
                    }
                }
            }
            finally { TpCloseHandle(h); }
        }
        catch { }
        return "";
    }

    private void TpLoadChains(string build)
    {
        try
        {
            if (!File.Exists(TpChainPath)) { return; }
            using var doc = JsonDocument.Parse(File.ReadAllText(TpChainPath));
            // Only the entry for this build is loaded; other builds in the file are ignored.
            if (!doc.RootElement.TryGetProperty(build, out var o)) { return; }
            var list = new List<TpChain>();
            foreach (var e in o.EnumerateArray())
            {
                // A chain without "o" gets no offsets and therefore always resolves to 0.
                int[] offs = e.TryGetProperty("o", out var oe)
                    ? oe.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                    : Array.Empty<int>();
                list.Add(new TpChain(e.GetProperty("m").GetString() ?? "",
                    e.GetProperty("r").GetInt64(), offs));
            }
            // The list is replaced only after the whole entry parses. Any exception keeps the
            // previous chains.
            lock (_gate) { _tpChains = list; _tpBuild = build; }
        }
        catch { }
    }

    private void TpSaveChains(string build, List<TpChain> chains)
    {
        try
        {
            Dictionary<string, object> root;
            // A missing or unreadable file starts an empty root, and in that case chains for other
            // builds are not kept.
            try { root = JsonSerializer.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(TpChainPath)) ?? new Dictionary<string, object>(); }
            catch { root = new Dictionary<string, object>(); }
            // The short names m, r and o must match what TpLoadChains reads.
            root[build] = chains.Select(c => new { m = c.Module, r = c.Rva, o = c.Offsets }).ToArray();
            File.WriteAllText(TpChainPath, JsonSerializer.Serialize(root));
        }
        catch { }
    }

    // Re-walk one chain in a fresh pid; 0 on any bad link (unloaded module,
    // dead page, pid gone). No process freeze involved, unlike discovery.
    private long TpResolveChain(int pid, TpChain ch)
    {
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == nint.Zero) { return 0; }
        try
        {
            var mods = new nint[512];
            if (!TpEnumMods(h, mods, (uint)(nint.Size * 512), out uint needed)) { return 0; }
            int count = (int)(needed / (uint)nint.Size);
            long fbase = 0;
            for (int i = 0; i < Math.Min(count, 512); i++)
            {
                var sb = new StringBuilder(260);
                TpModBaseName(h, mods[i], sb, 260);
                // The first module whose name matches, ignoring case, supplies the base.
                if (string.Equals(sb.ToString(), ch.Module, StringComparison.OrdinalIgnoreCase))
                { fbase = mods[i].ToInt64(); break; }
            }
            if (fbase == 0) { return 0; }
            long cur = fbase + ch.Rva;
            var buf = new byte[8];
            for (int i = 0; i < ch.Offsets.Length; i++)
            {
                cur += ch.Offsets[i];
                // The last offset is added but never dereferenced, so the result is the address of
                // the field, not its value. For example, with Rva 0x100 and offsets [0x10, 0x8],
                // the pointer at base+0x110 is read, then that pointer plus 0x8 is returned. A
                // chain with no offsets never enters the loop and resolves to 0.
                if (i == ch.Offsets.Length - 1) { return cur; }
                if (!TpRead(h, (nint)cur, buf, 8, out int got) || got != 8) { return 0; }
                cur = BitConverter.ToInt64(buf, 0);
                // A null pointer partway along the chain ends the walk with 0.
                if (cur == 0) { return 0; }
            }
            return 0;
        }
        catch { return 0; }
        finally { TpCloseHandle(h); }
    }
}
