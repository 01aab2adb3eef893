using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.Primitives;

namespace IxnoRa.Blazor;

/// <summary>How this build runs: demo build (CwoeDemo=true embeds wwwroot and first-launch
/// payloads), HTTP QA lock-down, hosted UI, and the panel port.</summary>
public static class Cwoe
{
    /// <summary>Set by the demo build (MSBuild property CwoeDemo=true).</summary>
    public static bool Demo =>
#if CWOE_DEMO
        true;
#else
        false;
#endif

    /// <summary>CWOE_HTTP_QA=1: the panel answers only loopback GETs of itself for QA probes.</summary>
    public static bool HttpQa => Environment.GetEnvironmentVariable("CWOE_HTTP_QA") == "1";

    /// <summary>The hosted marker next to the exe (the one CwoPaths.Root also honours).</summary>
    public static bool HostedUi => File.Exists(Path.Combine(AppContext.BaseDirectory, "hosted.txt"));

    /// <summary>Same rule as the MELNOZO server: MELNOZO_PANEL_PORT, CWOE_PORT, panel-port.txt, 5280.</summary>
    public static int PanelPort => MelnozoServer.PanelPort;

    /// <summary>Unpack the embedded cwoe.payload/* files next to the exe; existing files are kept.</summary>
    public static void MaterializePayloads() => Extract("cwoe.payload/", AppContext.BaseDirectory);

    /// <summary>Unpack the embedded game library (cwoe.game-lib/*) unless the library folder already
    /// holds installed.json. --game-library "dir" names that folder (as CWO_BETA_DIR does);
    /// otherwise it goes next to the exe, where CwoPaths finds installed.json.</summary>
    public static void ExtractGameLibrary()
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "--game-library");
        if (i > 0 && i + 1 < args.Length)
            Environment.SetEnvironmentVariable("CWO_BETA_DIR", Path.GetFullPath(args[i + 1]));
        string dir = Environment.GetEnvironmentVariable("CWO_BETA_DIR") is { Length: > 0 } beta ? beta : AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(dir, "installed.json"))) Extract("cwoe.game-lib/", dir);
    }

    static void Extract(string prefix, string dir)
    {
        var asm = typeof(Cwoe).Assembly;
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Resource names carry the build machine's separator.
            string rel = name.Replace('\\', '/');
            if (!rel.StartsWith(prefix, StringComparison.Ordinal)) continue;
            string path = Path.Combine(dir, rel[prefix.Length..]);
            if (File.Exists(path)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var from = asm.GetManifestResourceStream(name)!;
            using var to = File.Create(path);
            from.CopyTo(to);
        }
    }

    /// <summary>Serves the assembly's embedded cwoe.wwwroot/* resources as the web root.</summary>
    public sealed class WwwrootProvider(Assembly? assembly) : IFileProvider
    {
        const string Prefix = "cwoe.wwwroot/";
        readonly DateTimeOffset stamp = assembly is { Location: { Length: > 0 } at } ? File.GetLastWriteTimeUtc(at) : DateTimeOffset.UtcNow;

        public IFileInfo GetFileInfo(string subpath)
        {
            string want = Prefix + subpath.TrimStart('/', '\\').Replace('\\', '/');
            var name = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == want);
            return name is null ? new NotFoundFileInfo(subpath)
                : new EmbeddedResourceFileInfo(assembly!, name, Path.GetFileName(want), stamp);
        }

        // Embedded resources have no directory listing and never change.
        public IDirectoryContents GetDirectoryContents(string subpath) => NotFoundDirectoryContents.Singleton;

        public IChangeToken Watch(string filter) => NullChangeToken.Singleton;
    }
}
