/*
 * Finds where a running game process keeps the player's position and copies state out of its
 * memory. StartTlsDump is a background diagnostic: it waits for the player to move, then writes
 * one thread's TLS block and the module's .data section to files. StartLastPositionMirror logs
 * what saved position exists and starts the mirror loop, and WriteCfgTriple rewrites the position
 * line of the character cfg. TpCaptureFromCfg reads the position from the cfg, scans the game's
 * writable memory for copies of it, and stores the hit addresses in shared _tp* fields under
 * _gate. TpCaptureStructByDoubles is its fallback and TpEnsureScanned guards the scan entry point.
 */
using System;
namespace IxnoRa;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

public sealed partial class GameService {
    /// <summary>
    /// Does nothing unless the Demo flag is set and the TlsDumpGate file exists; all work then runs
    /// on a thread-pool task and its outcome is reported only through LogLine.
    /// </summary>
    private void StartTlsDump(int pid)
    {
        if (!Blazor.Cwoe.Demo) return;
        if (!File.Exists(TlsDumpGate)) return;
        Task.Run(async () =>
        {
            try
            {
                // Wait until the player is live in the world and has moved, or 45 s have passed.
                DateTime? firstLive = null;
                (double X, double Y, double Z)? lastLive = null;
                // Polls every 2 s and ends the whole task quietly once the process has exited or
                // can no longer be opened by id.
                while (true)
                {
                    try
                    {
                        using var proc = Process.GetProcessById(pid);
                        if (proc.HasExited) return;
                    }
                    catch { return; }
                    double x = 0, y = 0, z = 0;
                    bool live = false;
                    // An exception from TpLivePos counts as "not live", so the loop keeps waiting
                    // instead of failing.
                    try { live = TpLivePos(pid, out x, out y, out z); } catch { }
                    if (live)
                    {
                        firstLive ??= DateTime.UtcNow;
                        // Only X and Y are compared, with a 2-unit threshold, and against the
                        // previous live sample, so at least two live samples are needed; e.g.
                        // (100,100) then (103,100) counts as moved.
                        bool moved = lastLive is { } prev && (Math.Abs(x - prev.X) > 2 || Math.Abs(y - prev.Y) > 2);
                        if (moved) break;
                        // The 45 s are counted from the first live sample, not from task start, so
                        // a player who never becomes live keeps the loop running until the process
                        // exits.
                        if ((DateTime.UtcNow - firstLive.Value).TotalSeconds >= 45) break;
                        lastLive = (x, y, z);
                    }
                    await Task.Delay(2000);
                }
                // A further fixed 20 s pause follows the wait before any memory is read.
                await Task.Delay(20000);

                long moduleBase = 0;
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    foreach (ProcessModule module in proc.Modules)
                    {
                        // Only the first module whose name starts with the prefix is used; a null
                        // ModuleName is treated as empty.
                        if ((module.ModuleName ?? "").StartsWith("cubeworld-", StringComparison.OrdinalIgnoreCase))
                        {
                            moduleBase = module.BaseAddress.ToInt64();
                            break;
                        }
                    }
                }
                catch { }
                // Zero means either no module matched or the module list threw, since that
                // exception is swallowed.
                if (moduleBase == 0)
                {
                    LogLine("tlsdump: module base not found");
                    return;
                }

                // The tag is chosen once, from whether SeedPatchFile exists now, and goes into
                // both output file names.
                string tag = File.Exists(SeedPatchFile) ? "seed" : "stock";
                nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
                if (h == IntPtr.Zero)
                {
                    LogLine("tlsdump: open failed");
                    return;
                }
                try
                {
                    byte[] buf4 = new byte[4];
                    // Offset 0x3C of the DOS header holds e_lfanew, the offset of the NT headers
                    // from the module base.
                    if (!TpRead(h, new IntPtr(moduleBase + 0x3C), buf4, 4, out int got) || got != 4)
                    {
                        LogLine("tlsdump: e_lfanew unreadable");
                        return;
                    }
                    int peOffset = BitConverter.ToInt32(buf4, 0);
                    byte[] sig = new byte[4];
                    // Only the first two bytes of the signature are checked.
                    if (!TpRead(h, new IntPtr(moduleBase + peOffset), sig, 4, out got) || got != 4 || sig[0] != 'P' || sig[1] != 'E')
                    {
                        LogLine("tlsdump: bad PE signature");
                        return;
                    }
                    // TLS entry (index 9) of the PE32+ optional header's data directories
                    if (!TpRead(h, new IntPtr(moduleBase + peOffset + 24 + 112 + 72), buf4, 4, out got) || got != 4)
                    {
                        LogLine("tlsdump: datadir unreadable");
                        return;
                    }
                    // The value read sits at NT headers + 24 (4-byte signature plus 20-byte file
                    // header) + 112 (start of the data directories in a PE32+ optional header) +
                    // 72 (nine 8-byte entries), and its first 4 bytes are the directory RVA.
                    int tlsRva = BitConverter.ToInt32(buf4, 0);
                    if (tlsRva == 0)
                    {
                        LogLine("tlsdump: no TLS directory");
                        return;
                    }
                    // The 40-byte IMAGE_TLS_DIRECTORY64 holds the raw-data start and end and the
                    // index-variable address at offsets 0, 8 and 16, all absolute addresses rather
                    // than RVAs.
                    byte[] tlsDir = new byte[40];
                    if (!TpRead(h, new IntPtr(moduleBase + tlsRva), tlsDir, 40, out got) || got != 40)
                    {
                        LogLine("tlsdump: TLS directory unreadable");
                        return;
                    }
                    long rawStart = BitConverter.ToInt64(tlsDir, 0);
                    long rawEnd = BitConverter.ToInt64(tlsDir, 8);
                    long indexVar = BitConverter.ToInt64(tlsDir, 16);
                    // The dump size is the raw-data template length only; it leaves out the
                    // zero-fill part of the TLS block.
                    long tlsSize = rawEnd - rawStart;
                    if (!TpRead(h, new IntPtr(indexVar), buf4, 4, out got) || got != 4)
                    {
                        LogLine("tlsdump: TLS index variable unreadable");
                        return;
                    }
                    int tlsIndex = BitConverter.ToInt32(buf4, 0);
                    // An index outside 0..4096, or a size that is not positive or exceeds 512 MB,
                    // stops the dump.
                    if (tlsIndex < 0 || tlsIndex > 4096 || tlsSize <= 0 || tlsSize > 512L * 1048576)
                    {
                        LogLine($"tlsdump: implausible TLS dir index={tlsIndex} size=0x{tlsSize:X}");
                        return;
                    }
                    LogLine($"tlsdump: TLS index={tlsIndex} size=0x{tlsSize:X} ({tlsSize / 1048576}MB) indexVar=0x{indexVar:X}");

                    var blocks = new List<(uint Tid, long Block)>();
                    byte[] buf8 = new byte[8];
                    // Each thread is opened with query rights only. Class 0 of
                    // NtQueryInformationThread returns the basic information that holds the TEB
                    // address.
                    foreach (uint tid in TpThreadIds((uint)pid))
                    {
                        // THREAD_QUERY_INFORMATION
                        nint th = OpenThread(0x40, false, tid);
                        if (th == IntPtr.Zero) continue;
                        try
                        {
                            var tbi = default(TpThreadBasic);
                            // A non-zero NTSTATUS or a null TEB skips the thread.
                            if (NtQueryInformationThread(th, 0, ref tbi, Marshal.SizeOf<TpThreadBasic>(), out _) != 0 || tbi.Teb == IntPtr.Zero) continue;
                            // TEB+0x58 is the thread-local storage pointer array
                            if (!TpRead(h, new IntPtr(tbi.Teb.ToInt64() + 0x58), buf8, 8, out int n) || n != 8) continue;
                            long tlsArray = BitConverter.ToInt64(buf8, 0);
                            // Pointers at or below 0x10000 are treated as unset, here and for the
                            // block below.
                            if (tlsArray <= 0x10000) continue;
                            // Each slot is an 8-byte pointer, so index 3 reads tlsArray + 24.
                            if (!TpRead(h, new IntPtr(tlsArray + tlsIndex * 8L), buf8, 8, out n) || n != 8) continue;
                            long block = BitConverter.ToInt64(buf8, 0);
                            if (block > 0x10000) blocks.Add((tid, block));
                        }
                        finally
                        {
                            // The finally also runs on every continue above, so each opened thread
                            // handle is closed.
                            TpCloseHandle(th);
                        }
                    }
                    if (blocks.Count == 0)
                    {
                        LogLine("tlsdump: no TLS blocks resolved");
                        return;
                    }

                    // Pick the thread whose block has the most non-empty sample pages.
                    long bestBlock = 0;
                    uint bestTid = 0;
                    int bestScore = -1;
                    byte[] page = new byte[4096];
                    // Each block is sampled at 32 points, tlsSize*i/33 for i = 1..32. With tlsSize
                    // = 33 MB these are 1 MB, 2 MB … 32 MB. A fully read 4 KB page scores one
                    // point if any 8-byte step has a non-zero low four bytes.
                    foreach (var (tid, block) in blocks)
                    {
                        int score = 0;
                        for (int i = 1; i <= 32; i++)
                        {
                            long off = tlsSize * i / 33;
                            if (TpRead(h, new IntPtr(block + off), page, 4096, out int n) && n == 4096)
                            {
                                for (int j = 0; j < 4096; j += 8)
                                {
                                    if ((page[j] | page[j + 1] | page[j + 2] | page[j + 3]) != 0)
                                    {
                                        score++;
                                        break;
                                    }
                                }
                            }
                        }
                        LogLine($"tlsdump: thread {tid} block=0x{block:X} score={score}/32");
                        // The comparison is strict, so on a tie the earlier thread in enumeration
                        // order wins.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestTid = tid;
                            bestBlock = block;
                        }
                    }
                    // A best score of zero means no sampled page of any thread was readable and
                    // non-empty.
                    if (bestBlock == 0 || bestScore <= 0)
                    {
                        LogLine("tlsdump: all TLS blocks look empty");
                        return;
                    }

                    string dumpPath = Path.Combine(CwoPaths.RunMitm, $"tls-{tag}-{pid}.bin");
                    long written = 0;
                    // FileMode.Create overwrites an earlier dump with the same tag and pid.
                    using (var fs = new FileStream(dumpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] chunk = new byte[1048576];
                        // The copy goes in 1 MB chunks with a shorter last chunk; e.g. tlsSize
                        // 0x250000 gives two full chunks and then 0x50000 bytes.
                        for (long pos = 0; pos < tlsSize; pos += chunk.Length)
                        {
                            int len = (int)Math.Min(chunk.Length, tlsSize - pos);
                            // On a failed or short read the loop stops, and the file keeps the
                            // prefix written so far.
                            if (!TpRead(h, new IntPtr(bestBlock + pos), chunk, len, out int n) || n != len)
                            {
                                LogLine($"tlsdump: read failed at +0x{pos:X} (wrote {written / 1048576}MB)");
                                break;
                            }
                            fs.Write(chunk, 0, len);
                            written += len;
                        }
                    }
                    LogLine($"tlsdump: thread {bestTid} block 0x{bestBlock:X} {written / 1048576}MB -> tls-{tag}-{pid}.bin");

                    // NumberOfSections at +6, SizeOfOptionalHeader at +20 of the NT headers
                    byte[] fileHdr = new byte[16];
                    // Sixteen bytes read from NT headers + 6 place NumberOfSections at buffer
                    // offset 0 and SizeOfOptionalHeader (NT headers + 20) at offset 14.
                    if (!TpRead(h, new IntPtr(moduleBase + peOffset + 6), fileHdr, 16, out got) || got != 16)
                    {
                        LogLine("tlsdump: section header unreadable");
                        return;
                    }
                    int sectionCount = BitConverter.ToUInt16(fileHdr, 0);
                    int optHeaderSize = BitConverter.ToUInt16(fileHdr, 14);
                    // The section table starts right after the signature, the file header and the
                    // optional header, and each entry is 40 bytes.
                    long sectionTable = moduleBase + peOffset + 24 + optHeaderSize;
                    for (int s = 0; s < sectionCount; s++)
                    {
                        byte[] sec = new byte[40];
                        if (!TpRead(h, new IntPtr(sectionTable + s * 40), sec, 40, out int n) || n != 40) continue;
                        // Section names are 8 bytes padded with NULs; only the first section named
                        // .data is dumped.
                        if (Encoding.ASCII.GetString(sec, 0, 8).TrimEnd('\0') != ".data") continue;
                        int virtualSize = BitConverter.ToInt32(sec, 8);
                        int rva = BitConverter.ToInt32(sec, 12);
                        byte[] data = new byte[virtualSize];
                        // VirtualSize gives both the buffer length and the read length; a failed
                        // read ends the section search with no file written.
                        if (!TpRead(h, new IntPtr(moduleBase + rva), data, virtualSize, out n) || n != virtualSize) break;
                        File.WriteAllBytes(Path.Combine(CwoPaths.RunMitm, $"moddata-{tag}-{pid}.bin"), data);
                        LogLine($"tlsdump: .data {virtualSize}B -> moddata-{tag}-{pid}.bin");
                        break;
                    }
                    // Logged even when no .data section was found or written.
                    LogLine("tlsdump: done tag=" + tag);
                }
                finally
                {
                    TpCloseHandle(h);
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the task with a single log line.
                LogLine("tlsdump failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Runs only for the Demo build and only for the process recorded as ModifiableGamePid. It
    /// clears the restoring flag, logs which saved-position state applies and hands the parsed
    /// position to LastPositionMirrorLoop on the thread pool.
    /// </summary>
    private void StartLastPositionMirror(int pid)
    {
        if (!Blazor.Cwoe.Demo || pid != ModifiableGamePid) return;
        string file = LastPositionFile;
        var stash = ParseLastPosition(file);
        OvSetRestoring(false);
        try
        {
            string msg;
            // A null parse result with the file present is reported as failed validation; a
            // missing file is reported as a first run.
            if (stash is { } saved)
                msg = $"lastpos: saved {saved.Item1:0.##} {saved.Item2:0.##} {saved.Item3:0.##} (will restore after spawn)";
            else if (!File.Exists(file))
                msg = "lastpos: no saved position yet - first run just mirrors";
            else
                msg = "lastpos: saved position FAILED world-bounds validation (corrupt or edited?) - ignored, mirroring fresh";
            LogLine(msg);
        }
        catch { }
        // The position parsed here is passed on as it stands, so the loop does not re-read the
        // file to decide what to restore.
        Task.Run(() => LastPositionMirrorLoop(pid, file, stash));
    }

    /// <summary>
    /// Writes the triple in invariant culture with up to seven decimals, so 1234.5 becomes
    /// "1234.5". It replaces the first line that matches the position rule and otherwise appends
    /// the triple as a new line.
    /// </summary>
    private void WriteCfgTriple(double x, double y, double z)
    {
        string path = CwoPaths.LastCharacterCfg;
        var inv = CultureInfo.InvariantCulture;
        string triple = x.ToString("0.#######", inv) + " " + y.ToString("0.#######", inv) + " " + z.ToString("0.#######", inv);
        // A missing file is treated as empty, so it is created holding only the triple.
        string[] lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
        bool replaced = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string[] parts = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The position line is the first numeric triple whose first value exceeds 1.
            if (parts.Length >= 3
                && double.TryParse(parts[0], NumberStyles.Float, inv, out double px)
                && double.TryParse(parts[1], NumberStyles.Float, inv, out _)
                && double.TryParse(parts[2], NumberStyles.Float, inv, out _)
                && Math.Abs(px) > 1)
            {
                // The whole line is replaced by exactly three values; any extra columns or
                // original spacing on it are lost. For example, "1 0" has only two fields and is
                // skipped, while "1000.0 1000.0 1000.0" matches because 1000 > 1.
                lines[i] = triple;
                replaced = true;
                break;
            }
        }
        if (!replaced) lines = lines.Append(triple).ToArray();
        // The parent directory is created first so the write does not fail on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Returns 0 when anchors are disabled and -2 when another scan is already running; the running
    /// flag is set and cleared under _gate. Otherwise it returns the core scan's result.
    /// </summary>
    private int TpEnsureScanned(bool force = false)
    {
        if (_noTpAnchors) return 0;
        lock (_gate)
        {
            if (_tpScanning) return -2;
            _tpScanning = true;
        }
        try
        {
            return TpEnsureScannedCore(force);
        }
        finally
        {
            try
            {
                // If the core left the target suspended, it is resumed and its handle closed here,
                // whether the core returned or threw.
                if (_tpFreezeActive && _tpFreezeHandle != IntPtr.Zero)
                {
                    NtResumeProcess(_tpFreezeHandle);
                    TpCloseHandle(_tpFreezeHandle);
                }
            }
            catch { }
            // The freeze state is cleared even when the resume threw.
            _tpFreezeActive = false;
            _tpFreezeHandle = IntPtr.Zero;
            lock (_gate)
            {
                _tpScanning = false;
            }
        }
    }

    /// <summary>
    /// Searches readable memory for three consecutive doubles matching the position: x and y within
    /// 0.5, z within 0.001. It returns at most 64 distinct addresses of the x value.
    /// </summary>
    private List<long> TpCaptureStructByDoubles(int pid, double cx, double cy, double cz)
    {
        var hits = new List<long>();
        // A z outside (0, 100000] returns no hits without opening the process.
        if (cz <= 0 || cz > 100000) return hits;
        var regions = new List<(long Base, long Size)>();
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == IntPtr.Zero) return hits;
        try
        {
            long addr = 0;
            int guard = 0;
            int mbiSize = Marshal.SizeOf<TpMbi>();
            // The walk starts at address 0 and steps region by region. It stops when a query
            // fails, after 20000 regions, when a region does not advance, or past 0x7FFFFFFFFFFF.
            do
            {
                if (TpVirtualQueryEx(h, new IntPtr(addr), out TpMbi mbi, (uint)mbiSize) == 0) break;
                if (guard++ >= 20000) break;
                long rb = mbi.BaseAddress.ToInt64();
                long rs = mbi.RegionSize.ToInt64();
                if (rs <= 0 || rb + rs <= rb) break;
                // committed private/mapped/image memory up to 1 GB, no guard or no-access pages
                if (mbi.State == 0x1000
                    && (mbi.Type == 0x20000 || mbi.Type == 0x40000 || mbi.Type == 0x1000000)
                    && rs <= 0x40000000 && (mbi.Protect & 0x100) == 0 && (mbi.Protect & 0xFF) != 1)
                {
                    regions.Add((rb, rs));
                }
                // The next query starts where this region ends.
                addr = rb + rs;
            } while (addr > 0 && addr <= 0x7FFFFFFFFFFF);
        }
        finally
        {
            TpCloseHandle(h);
        }
        if (regions.Count == 0) return hits;

        // A second handle is opened for the read phase once the region list is built.
        h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == IntPtr.Zero) return hits;
        try
        {
            foreach (var (rb, rs) in regions)
            {
                // Reads step by 16 MB but each reads 16 MB + 32 bytes. A 24 MB region is read as
                // 0x1000020 bytes from 0 and then 0x800000 bytes from 16 MB.
                for (long off = 0; off < rs; off += 0x1000000)
                {
                    // 16 MB chunks with 32 bytes of overlap so no triple straddles a boundary
                    int len = (int)Math.Min(0x1000020L, rs - off);
                    byte[] buf = new byte[len];
                    // Failed reads, and reads of fewer than 32 bytes, are skipped.
                    if (!TpRead(h, new IntPtr(rb + off), buf, len, out int got) || got < 32) continue;
                    // s points at z and starts at 16 so that y (s-8) and x (s-16) are in the
                    // buffer; candidates are checked on every 4-byte alignment.
                    for (int s = 16; s + 8 <= got; s += 4)
                    {
                        if (Math.Abs(BitConverter.ToDouble(buf, s) - cz) > 0.001) continue;
                        double y = BitConverter.ToDouble(buf, s - 8);
                        double x = BitConverter.ToDouble(buf, s - 16);
                        if (Math.Abs(x - cx) > 0.5 || Math.Abs(y - cy) > 0.5) continue;
                        long at = rb + off + s - 16;
                        // The overlap can find the same address twice, hence the Contains check;
                        // collection stops at 64 hits.
                        if (!hits.Contains(at) && hits.Count < 64) hits.Add(at);
                    }
                }
            }
        }
        finally
        {
            TpCloseHandle(h);
        }
        return hits;
    }

    private int TpCaptureFromCfg(int pid)
    {
        if (_noTpAnchors) return 0;
        // If the cfg has not been game-saved, or still holds the default position, this makes sure
        // the cfg exists, logs at most once every 30 s, arms the cfg watcher and returns 0.
        if (!CfgHasGameSave() || !CfgHasRealPosition())
        {
            EnsureLastCharacterCfg(pid);
            if ((DateTime.UtcNow - _cfgSkipLogAt).TotalSeconds > 30)
            {
                _cfgSkipLogAt = DateTime.UtcNow;
                try
                {
                    LogLine(CfgHasGameSave()
                        ? "teleport: capture skipped - cfg still at the default position (1000.0 1000.0 1000.0)"
                        : "teleport: capture skipped - cfg not game-saved yet (flags line still '1 0')");
                }
                catch { }
            }
            ArmCfgWatcher();
            return 0;
        }
        var cfg = TpReadCfg();
        if (!cfg.HasValue)
        {
            try { LogLine("teleport: capture skipped - cfg unparsable"); } catch { }
            return 0;
        }
        double cx = cfg.Value.Item1, cy = cfg.Value.Item2, cz = cfg.Value.Item3;
        // Coordinates are truncated toward zero to unsigned ints, so 1234.9 becomes 1234.
        uint ux = (uint)(long)cx, uy = (uint)(long)cy, uz = (uint)(long)cz;
        lock (_gate)
        {
            // A capture less than 4 s old with the same x and y seed is reused, and its current
            // anchor counts are returned without a rescan; z is not compared.
            if ((DateTime.UtcNow - _tpCaptureAt).TotalSeconds < 4 && _tpCaptureSeed != null && _tpCaptureSeed.Length == 3
                && _tpCaptureSeed[0] == ux && _tpCaptureSeed[1] == uy)
            {
                return _tpIntX.Count + _tpAddrs.Count + _tpStruct8.Count;
            }
        }
        // Positions with x or y below 1025 are rejected before any memory is touched.
        if (ux < 1025 || uy < 1025)
        {
            try { LogLine($"teleport: capture skipped - cfg out of range ({ux},{uy})"); } catch { }
            return 0;
        }

        var regions = new List<(long Base, long Size)>();
        nint h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == IntPtr.Zero) return 0;
        try
        {
            long addr = 0;
            int guard = 0;
            int mbiSize = Marshal.SizeOf<TpMbi>();
            do
            {
                if (TpVirtualQueryEx(h, new IntPtr(addr), out TpMbi mbi, (uint)mbiSize) == 0) break;
                if (guard++ >= 20000) break;
                long rb = mbi.BaseAddress.ToInt64();
                long rs = mbi.RegionSize.ToInt64();
                if (rs <= 0 || rb + rs <= rb) break;
                // read-write, write-copy, execute-read-write or execute-write-copy
                bool writable = (mbi.Protect & (0x04 | 0x08 | 0x40 | 0x80)) != 0;
                // Same region filter as TpCaptureStructByDoubles plus the writable check, so
                // read-only image pages are skipped.
                if (mbi.State == 0x1000 && writable
                    && (mbi.Type == 0x20000 || mbi.Type == 0x40000 || mbi.Type == 0x1000000)
                    && rs <= 0x40000000 && (mbi.Protect & 0x100) == 0 && (mbi.Protect & 0xFF) != 1)
                {
                    regions.Add((rb, rs));
                }
                addr = rb + rs;
            } while (addr > 0 && addr <= 0x7FFFFFFFFFFF);
        }
        finally
        {
            TpCloseHandle(h);
        }
        if (regions.Count == 0) return 0;

        // The hot base is the region that held the first anchor on the previous capture.
        long hotBase;
        lock (_gate)
        {
            hotBase = _tpHotBase;
        }
        // With no remembered hot base the hot list is empty and every region is scanned in the
        // first pass.
        var hot = hotBase > 0
            ? regions.Where(r => TpIsHotRegion(r, hotBase)).ToList()
            : new List<(long Base, long Size)>();

        h = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
        if (h == IntPtr.Zero) return 0;
        var bagX = new ConcurrentBag<long>();
        var bagY = new ConcurrentBag<long>();
        var bagZ = new ConcurrentBag<long>();
        var bagStruct = new ConcurrentBag<long>();
        var bagDouble = new ConcurrentBag<long>();
        var bagNorm = new ConcurrentBag<long>();
        // x and y are also divided by 2^32 for the scanner; e.g. cx = 2147483648 gives 0.5.
        double nx = cx / 4294967296.0;
        double ny = cy / 4294967296.0;
        var capSw = Stopwatch.StartNew();
        List<long> intX, intY, intZ, structs, doubles, norms;
        try
        {
            // Between 2 and 8 parallel workers, bounded by the processor count.
            var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(8, Environment.ProcessorCount)) };
            void Scan(List<(long Base, long Size)> list) =>
                TpScanCaptureRegions(list, h, opts, ux, uy, uz, cx, cy, cz, nx, ny, capSw,
                    bagX, bagY, bagZ, bagStruct, bagDouble, bagNorm);
            // Hot regions go first. Fewer than 8 x hits there triggers a scan of the other regions
            // into the same bags.
            Scan(hot.Count > 0 ? hot : regions);
            // Except compares the region tuples by value, so the second pass scans exactly the
            // regions left out of the first.
            if (hot.Count > 0 && bagX.Count < 8) Scan(regions.Except(hot).ToList());
            intX = bagX.ToList();
            intY = bagY.ToList();
            intZ = bagZ.ToList();
            structs = bagStruct.ToList();
            doubles = bagDouble.ToList();
            norms = bagNorm.ToList();
        }
        finally
        {
            TpCloseHandle(h);
        }

        // With no int copies of x, the double-triple search is tried. Its hits become _tpAddrs,
        // the int and extra lists are emptied, and the anchors are saved without starting the
        // watcher.
        if (intX.Count == 0)
        {
            var byDoubles = TpCaptureStructByDoubles(pid, cx, cy, cz);
            if (byDoubles.Count > 0)
            {
                lock (_gate)
                {
                    _tpPid = pid;
                    _tpAddrs = byDoubles;
                    _tpIntX = new List<long>();
                    _tpIntY = new List<long>();
                    _tpIntZ = new List<long>();
                    _tpTriples = new List<long>();
                    _tpStruct8 = new List<long>();
                    _tpExtraX = new List<long>();
                    _tpExtraY = new List<long>();
                    _tpExtraZ = new List<long>();
                    _tpSeed = new[] { ux, uy, uz };
                    _tpScanAt = DateTime.UtcNow;
                    _tpLastFind = DateTime.UtcNow;
                }
                TpSaveAnchors();
                try { LogLine($"teleport: no int copies; located struct by z={cz:F6} -> {byDoubles.Count} candidate(s)"); } catch { }
                return byDoubles.Count;
            }
            try { LogLine($"teleport: capture found nothing for ({ux},{uy},{uz}) - cfg is stale, save in game first"); } catch { }
            return 0;
        }

        lock (_gate)
        {
            _tpPid = pid;
            // When double copies exist they become the primary anchors, at most 64 distinct, and
            // the int lists are left empty; otherwise the int results are kept, and _tpTriples
            // gets the x list.
            bool haveDoubles = doubles.Count > 0;
            _tpAddrs = doubles.Distinct().Take(64).ToList();
            _tpNorm = norms.Distinct().Take(64).ToList();
            _tpIntX = haveDoubles ? new List<long>() : intX;
            _tpIntY = haveDoubles ? new List<long>() : intY;
            _tpIntZ = haveDoubles ? new List<long>() : intZ;
            _tpTriples = haveDoubles ? new List<long>() : intX;
            _tpStruct8 = haveDoubles ? new List<long>() : structs.Distinct().Take(64).ToList();
            _tpExtraX = new List<long>();
            _tpExtraY = new List<long>();
            _tpExtraZ = new List<long>();
            _tpSeed = new[] { ux, uy, uz };
            // The region containing the first anchor is remembered as the hot region, so the next
            // capture scans it first.
            var anchor = haveDoubles ? doubles : intX;
            if (anchor.Count > 0)
            {
                foreach (var (rb, rs) in regions)
                {
                    if (anchor[0] >= rb && anchor[0] < rb + rs)
                    {
                        _tpHotBase = rb;
                        _tpHotSize = rs;
                        break;
                    }
                }
            }
            // The candidate lists always receive the full int results, whichever anchor kind was
            // chosen above.
            _tpCandX = new List<long>(intX);
            _tpCandY = new List<long>(intY);
            _tpCandZ = new List<long>(intZ);
            _tpCandD = new List<long>();
            _tpCandActive = true;
            _tpCandCfgAt = File.GetLastWriteTimeUtc(CwoPaths.LastCharacterCfg);
            _tpCaptureAt = DateTime.UtcNow;
            // This seed and the capture time feed the 4 s reuse check above.
            _tpCaptureSeed = new[] { ux, uy, uz };
            _tpScanAt = DateTime.UtcNow;
            _tpLastFind = DateTime.UtcNow;
        }

        try
        {
            // Debug output only. It logs the 40 bytes at the first struct hit (or first int-x hit)
            // as nine 4-byte uint/float pairs at +00..+20 and four doubles at +00..+18.
            if (Environment.GetEnvironmentVariable("MELNOZO_TP_DEBUG") == "1")
            {
                var probe = (structs.Count > 0 ? structs : intX).Take(1).ToList();
                nint dh = TpOpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, (uint)pid);
                if (dh != IntPtr.Zero)
                {
                    try
                    {
                        foreach (long at in probe)
                        {
                            byte[] raw = new byte[40];
                            if (!TpRead(dh, new IntPtr(at), raw, 40, out int got) || got < 40) continue;
                            var ints = new List<string>();
                            var dbls = new List<string>();
                            for (int o = 0; o <= 32; o += 4)
                                ints.Add($"+{o:X2}={BitConverter.ToUInt32(raw, o)}/{BitConverter.ToSingle(raw, o):0.##}");
                            for (int o = 0; o <= 24; o += 8)
                                dbls.Add($"+{o:X2}={BitConverter.ToDouble(raw, o):0.###}");
                            try
                            {
                                LogLine($"teleport: layout 0x{at:X} int/float {string.Join(" ", ints)}");
                                LogLine($"teleport: layout 0x{at:X} double {string.Join(" ", dbls)}");
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        TpCloseHandle(dh);
                    }
                }
            }
        }
        catch { }

        // The watcher is started and the anchors are persisted only after the shared fields have
        // been updated under _gate.
        TpStartWatcher();
        TpSaveAnchors();
        try
        {
            LogLine($"teleport: captured from cfg ({ux},{uy},{uz}) x={intX.Count} y={intY.Count} z={intZ.Count} struct={structs.Count} dbl={doubles.Count} norm={norms.Count}");
        }
        catch { }
        // Returns the int-x count, whereas the 4 s reuse path above returns the sum of three
        // anchor lists.
        return intX.Count;
    }
}
