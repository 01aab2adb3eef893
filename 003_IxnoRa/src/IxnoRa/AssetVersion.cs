using System.Security.Cryptography;
using IxnoRa.Blazor;

namespace IxnoRa;

/// <summary>Cache-busted hrefs: the stylesheet's content hash goes into the query, so a changed
/// file is fetched anew and an unchanged one stays cached.</summary>
public static class AssetVersion
{
    static readonly string css = Versioned("css/site.css");

    public static string Css() => css;

    static string Versioned(string path)
    {
        try
        {
            // Demo builds serve the embedded wwwroot, others the one next to the exe.
            using var s = Cwoe.Demo
                ? new Cwoe.WwwrootProvider(System.Reflection.Assembly.GetEntryAssembly()).GetFileInfo(path).CreateReadStream()
                : File.OpenRead(Path.Combine(AppContext.BaseDirectory, "wwwroot", path));
            return path + "?v=" + Convert.ToHexString(SHA256.HashData(s))[..12].ToLowerInvariant();
        }
        catch { return path; }
    }
}
