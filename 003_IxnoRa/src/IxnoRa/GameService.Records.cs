/*
 * Declares the immutable records nested in GameService: game launch settings, a player identity,
 * and mod listing rows with their detection summary.
 */
using MELNOZO;
using TELVIVO;
using MELNOZO.Overlay;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;
using MELNOZO.Core;

namespace IxnoRa;

public sealed partial class GameService
{
    public sealed partial record EntityMark;

    /// <summary>
    /// Positional record, so callers must pass all nineteen values in this order, and value
    /// equality compares every one.
    /// </summary>
    private sealed record LaunchSpec(
        string Server, string Realm, string Shadows, string ViewRange,
        bool Bloom, bool Vsync, bool Windowed, string CpuBackend, string GameExe,
        string TicketPath, string Resolution, int MemoryLimitMb, bool ServePipe, bool Maximized,
        string Username, string IdToken, bool AntiMenuMusic, string Mode, string WorldType);

    private sealed record GameIdentity(string Uid, string Token, string Name, int Hits);

    /// <summary>
    /// ModInfo holds its rows as an array, so record equality compares the array reference, not its
    /// contents.
    /// </summary>
    public sealed record ModRow(string Id, string Name, string Version, string State);
    public sealed partial record ModInfo(bool Detected, string DataDir, string ExePath,
        bool Applied, string Status, ModRow[] Mods);
}
