/*
 * Runs an ASP.NET Core host that serves the Blazor panel UI, static assets from the wwwroot folder
 * or embedded resources, and a chat overlay built from a fetched chitchatter room page. Most
 * /api/plus routes forward over loopback HTTP to a second panel server, whose port PanelPort
 * resolves from environment variables, then a port file, then a default. RunAsync registers
 * services, adds middleware in a fixed order, then maps endpoints. The handlers share closure
 * state: the chat settings, the cached chat stylesheet, one HttpClient and the time of the last
 * model pick. Some endpoints reach the game side by writing small request files into run-emu and
 * run-mitm folders, which are found by walking up from the binary's directory.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MELNOZO.Components;
using MELNOZO.Services;
using TELVIVO;

// Plain ASP.NET Core host for the MELNOZO panel: Blazor UI, the chat overlay
// pages and loopback proxies to the panel's /api/cwo endpoints.
public static class MelnozoServer
{
    /// <summary>
    /// The port is resolved on every read and never cached, so a changed variable or port file
    /// applies to the next proxied request. Sources are tried in this order: MELNOZO_PANEL_PORT,
    /// CWOE_PORT, panel-port.txt, then 5280. Each candidate must parse as an integer in 1..65535. A
    /// value such as "70000" or "abc" is skipped and the next source is tried.
    /// </summary>
    public static int PanelPort
    {
        get
        {
            string e = Environment.GetEnvironmentVariable("MELNOZO_PANEL_PORT");
            int v;
            // A null variable skips the parse. An out-of-range number counts the same as an
            // unparsable one.
            if (e != null && int.TryParse(e, out v) && v > 0 && v < 65536) return v;
            string e2 = Environment.GetEnvironmentVariable("CWOE_PORT");
            int v2;
            if (e2 != null && int.TryParse(e2, out v2) && v2 > 0 && v2 < 65536) return v2;
            return ReadPanelPortFile();
        }
    }

    /// <summary>
    /// Reads panel-port.txt from beside the binary. A missing file, a read error, unparsable text
    /// or a value outside 1..65535 all give 5280. Trim allows a trailing newline in the file.
    /// </summary>
    private static int ReadPanelPortFile()
    {
        try
        {
            string f = Path.Combine(AppContext.BaseDirectory, "panel-port.txt");
            int v;
            if (File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out v) && v > 0 && v < 65536) return v;
        }
        catch { }
        // Fixed default, used when no source supplies a valid port.
        return 5280;
    }

    /// <summary>
    /// Walks from the binary's directory up through at most eight directories (the start plus seven
    /// parents) and returns the first one that contains a run-emu folder. Example: a binary in
    /// a/b/c/bin with a/run-emu present checks bin, c and b, then a, and returns a/run-emu. Returns
    /// null when nothing is found or the walk throws, and callers treat null as no local run-emu
    /// tree.
    /// </summary>
    public static string CwoRunRoot()
    {
        try
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            // The loop also stops when d becomes null after passing the filesystem root.
            for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
            {
                string cand = Path.Combine(d.FullName, "run-emu");
                if (Directory.Exists(cand)) return cand;
            }
        }
        catch { }
        // Also reached when the directory walk throws, for example on an access error.
        return null;
    }

    /// <summary>
    /// Set once in RunAsync from the host environment. It is read only by the chat-css debug
    /// report, which checks it for null or empty.
    /// </summary>
    private static string WebRoot = "";
    private static readonly Assembly WebAsm = typeof(MelnozoServer).Assembly;
    /// <summary>
    /// Returns the bytes of a wwwroot-relative file, or null. It looks first in the wwwroot folder
    /// beside the binary, then in an embedded resource whose name ends with "wwwroot." plus the
    /// path with slashes turned into dots. Errors in either stage are swallowed, so the next stage
    /// or null follows. Every asset route and page route below goes through here, reading on each
    /// request.
    /// </summary>
    private static byte[] WebFile(string rel)
    {
        try
        {
            // GetFullPath resolves any ".." segments in rel before the prefix check below compares
            // the result with root.
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
            string p = Path.GetFullPath(Path.Combine(root,
                rel.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path must lie strictly under root plus a separator. A rel such as
            // "../x", which resolves outside wwwroot, is not read from disk and falls through to
            // the resource lookup.
            if (p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(p)) return File.ReadAllBytes(p);
        }
        catch { }
        try
        {
            // Example: "fonts/a.woff2" becomes "wwwroot.fonts.a.woff2", which matches any resource
            // name ending that way. The first such resource that has content is returned.
            string resname = "wwwroot." + rel.Replace('/', '.');
            foreach (string n in WebAsm.GetManifestResourceNames())
                if (n.EndsWith(resname, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = WebAsm.GetManifestResourceStream(n))
                    {
                        // A null stream, or a resource that copies zero bytes, moves on to the
                        // next matching name instead of returning.
                        if (s == null) continue;
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            if (ms.Length > 0) return ms.ToArray();
                        }
                    }
                }
        }
        catch { }
        // Reached when neither the disk file nor any matching resource produced bytes.
        return null;
    }

    // Reads a font from wwwroot/fonts (output folder first, then the
    // embedded copy) and returns it as base64; empty when missing.
    internal static string FontBase64(string f)
    {
        try
        {
            byte[] d = WebFile("fonts/" + f);
            // Data of 100 bytes or less counts as missing and gives an empty string. The chat
            // stylesheet would then embed an empty data URL for that font.
            if (d != null && d.Length > 100) return Convert.ToBase64String(d);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Standard base64 made URL-safe: padding is trimmed, '+' becomes '-' and '/' becomes '_'. Used
    /// for the token segments and for the hashed uids. Example: 32 bytes give 44 base64 characters
    /// ending in one '=', so 43 characters after the trim.
    /// </summary>
    internal static string Base64Url(byte[] b)
    {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Used by the /css, /js and /fonts fallback middleware. Matching is on the extension,
    /// case-insensitive, and checked in order. Any extension not listed is served as
    /// application/octet-stream.
    /// </summary>
    private static string WebContentType(string rel)
    {
        if (rel.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) return "text/css";
        if (rel.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) return "application/javascript";
        if (rel.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)) return "font/woff2";
        if (rel.EndsWith(".woff", StringComparison.OrdinalIgnoreCase)) return "font/woff";
        if (rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return "application/json";
        if (rel.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return "image/png";
        if (rel.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) return "image/x-icon";
        return "application/octet-stream";
    }

    // Asks the injected DLL beside run-mitm to resync; false when it is absent.
    private static async Task<bool> RequestDllResync(string root)
    {
        try
        {
            // root is the run-emu folder. The request file goes into its sibling folder run-mitm,
            // and nothing is written if plus-x64.dll is not there.
            if (root == null) return false;
            string mitm = Path.Combine(Path.GetDirectoryName(root), "run-mitm");
            if (!File.Exists(Path.Combine(mitm, "plus-x64.dll"))) return false;
            // The 600 ms wait comes before the write. The resync file therefore lands at least
            // that long after the kick file its caller has just written.
            await Task.Delay(600);
            // A local timestamp and a random six-digit suffix make back-to-back requests write
            // differing text. A write failure returns false through the catch.
            await File.WriteAllTextAsync(Path.Combine(mitm, "resync.txt"),
                "resync " + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Random.Shared.Next(100000, 999999).ToString());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entry point. All setup lives in RunAsync, which returns only when the host shuts down.
    /// </summary>
    public static async Task Main(string[] args)
    {
        await RunAsync(args);
    }

    /// <summary>
    /// Order matters throughout. Services are registered before Build, middleware runs in the order
    /// it is added, and endpoint lambdas capture local variables declared earlier in this method.
    /// The method blocks in app.RunAsync at the end.
    /// </summary>
    public static async Task RunAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Makes static web assets from referenced projects and packages available to
        // UseStaticFiles, including outside development.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // Each service is a singleton: one instance for the life of the app, shared by every
        // request and Razor component that injects it.
        builder.Services.AddSingleton<LanvonoNewsService>();
        builder.Services.AddSingleton<LauncherSettingsService>();
        builder.Services.AddSingleton<GameLaunchService>();
        builder.Services.AddSingleton<ForgeService>();
        builder.Services.AddSingleton<ThemeService>();
        var app = builder.Build();
        // WebRootPath can be null when no web root folder exists. Only the debug report reads the
        // copy, and it checks for null or empty.
        WebRoot = app.Environment.WebRootPath;

        // Optionally start the launcher in the background at server startup.
        try
        {
            // Unset variables become "". Both values are trimmed and compared with exactly "1", so
            // "true" or "yes" does not count.
            string el = Environment.GetEnvironmentVariable("MELNOZO_ENSURE_LAUNCHER") ?? "";
            string noL = Environment.GetEnvironmentVariable("MELNOZO_NO_LAUNCHER") ?? "";
            // MELNOZO_NO_LAUNCHER=1 wins over MELNOZO_ENSURE_LAUNCHER=1.
            if (el.Trim() == "1" && noL.Trim() != "1")
            {
                var gl = app.Services.GetRequiredService<GameLaunchService>();
                // Fire-and-forget: startup does not wait for the launcher. Any exception from
                // EnsureLauncher is swallowed inside the task instead of going unobserved.
                _ = Task.Run(() => { try { gl.EnsureLauncher(); } catch { } });
            }
        }
        catch { }

        // Outside development, unhandled exceptions re-execute the /Error route and HSTS headers
        // are sent. In development, WebApplication shows its developer exception page instead.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // Error status codes with no body, such as a 404 for an unmatched path, are re-executed
        // against /not-found so that page renders.
        app.UseStatusCodePagesWithReExecute("/not-found");
        app.UseHttpsRedirection();
        // The check sits in an OnStarting callback, so it runs after the endpoint has set its
        // content type and just before headers go out. HTML and JSON responses get no-store, which
        // makes browsers refetch panel pages and API data every time.
        app.Use(async (ctx, next) =>
        {
            ctx.Response.OnStarting(() =>
            {
                string ct = ctx.Response.ContentType ?? "";
                if (ct.Contains("text/html", StringComparison.OrdinalIgnoreCase) ||
                    ct.Contains("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // Because this runs last, it overrides any Cache-Control a handler set on an
                    // HTML or JSON response, for example the files returned for /seedpreview or
                    // /models.json.
                    ctx.Response.Headers.CacheControl = "no-store";
                }
                return Task.CompletedTask;
            });
            await next();
        });
        // These three overlay scripts are always read through WebFile and sent as no-cache. This
        // runs before UseStaticFiles, so static-file caching never applies to them. When WebFile
        // returns null, the request continues down the pipeline.
        app.Use(async (ctx, next) =>
        {
            if (HttpMethods.IsGet(ctx.Request.Method))
            {
                string path = ctx.Request.Path.Value;
                if (path == "/js/melnozo-ws.js" || path == "/js/melnozo-chatcmd.js" ||
                    path == "/js/melnozo-player-command.js")
                {
                    // Substring(1) drops the leading slash to give the wwwroot-relative path, for
                    // example "js/melnozo-ws.js".
                    byte[] f = WebFile(ctx.Request.Path.Value.Substring(1));
                    if (f != null)
                    {
                        ctx.Response.ContentType = "application/javascript";
                        ctx.Response.Headers.CacheControl = "no-cache";
                        await ctx.Response.Body.WriteAsync(f);
                        return;
                    }
                }
            }
            await next();
        });
        // Serves files from the web root. Requests it does not match continue to the fallback
        // below.
        app.UseStaticFiles();
        // Fallback for /css, /js and /fonts requests that UseStaticFiles did not serve, for
        // example assets that exist only as embedded resources. These are marked cacheable for one
        // day (86400 seconds).
        app.Use(async (ctx, next) =>
        {
            string p = ctx.Request.Path.Value ?? "";
            if (HttpMethods.IsGet(ctx.Request.Method) &&
                (p.StartsWith("/css/", StringComparison.OrdinalIgnoreCase) ||
                 p.StartsWith("/js/", StringComparison.OrdinalIgnoreCase) ||
                 p.StartsWith("/fonts/", StringComparison.OrdinalIgnoreCase)))
            {
                // TrimStart removes every leading slash, so "/js/a.js" becomes "js/a.js".
                // WebFile's prefix check still keeps disk reads under wwwroot.
                byte[] f = WebFile(p.TrimStart('/'));
                if (f != null)
                {
                    ctx.Response.ContentType = WebContentType(p);
                    ctx.Response.Headers.CacheControl = "public,max-age=86400";
                    await ctx.Response.Body.WriteAsync(f);
                    return;
                }
            }
            await next();
        });


        // ThemeService is injected per call from the singleton. The reply has a single
        // lanvonoTheme property.
        app.MapGet("/api/theme", (ThemeService t) => Results.Json(new { lanvonoTheme = t.LanvonoTheme() }));

        // Chat overlay settings come from chat.json beside the binary and can be
        // overridden from the environment. wsUrl empty = off.
        string chatVersion, wsUrl = "", wsSecret = "";
        // CSS string cache. Built once on first hit. Inlines the pixel
        // fonts as base64.
        string chatCssCache = null;
        // Builds the overlay stylesheet on the first call and keeps it in chatCssCache after that.
        // Two font files are inlined as base64 data URLs, so the injected room page needs no
        // separate font requests. If building throws, the cache is set to "" and the build is not
        // tried again until restart.
        Func<string> chatCss = () =>
        {
            if (chatCssCache == null)
            {
                try
                {
                    // A missing font still yields a cached stylesheet with an empty data URL. The
                    // font stays absent until the process restarts.
                    string cubeFont = FontBase64("cwo-cube10.woff2");
                    string smallFont = FontBase64("cwo-small8.woff2");
                    // The rules hide the room header, the send button, the drawer, fieldsets and
                    // scrollbars, and make backgrounds transparent. Each div.Message is laid out
                    // as a sender span followed by its text, and rows marked ov-own by the page
                    // script get their own colours. Among rules of equal weight, later ones
                    // override earlier ones; this is how the final 24px sizes and the flex layout
                    // of div.Message win.
                    chatCssCache =
                        "@font-face{font-family:\"CWO Cube\";src:url(data:font/woff2;base64," + cubeFont + ") format(\"woff2\");}" +
                        "@font-face{font-family:\"CWO Small\";src:url(data:font/woff2;base64," + smallFont + ") format(\"woff2\");}" +
                        "#root header{display:none !important}html,body{background:transparent !important;margin:0 !important;padding:0 !important;}#root{background:transparent !important;}#root *:not(button):not(svg):not(path):not(img):not(video):not(canvas):not(input):not(textarea):not(select){background-color:transparent !important;}::-webkit-scrollbar{width:0 !important;height:0 !important;display:none !important}*{scrollbar-width:none !important;-ms-overflow-style:none !important}" + "#root div,#root p,#root span:not([class*=\"material-icons\"]),#root textarea,#root input,#root button{font-family:\"CWO Small\",monospace !important;-webkit-font-smoothing:none !important;}#root button{font-family:\"CWO Cube\",monospace !important;}#root [role=\"menu\"],#root [role=\"listbox\"],#root [role=\"dialog\"]{background:rgba(10,21,38,.95) !important;border:3px solid #f2f8ff !important;}#root p,#root div{color:#e7f2ff !important;}textarea[placeholder=\"Your message\"]{font-size:20px !important;color:#fff !important;caret-color:#4fe3ff;background:transparent !important;border:none !important;}body[data-melnozo-hide] #root form:has(textarea){display:none !important;}body[data-melnozo-hide].ov-chat-open #root form:has(textarea){display:block !important;}#root div:has(>textarea){background:transparent !important;border:none !important;border-radius:0 !important;box-shadow:none !important;padding:0 !important;}" +
                        ":root{--font-pixel:\"CWO Small\",\"CWO Cube\",monospace;--px-2:16px;--outline:-2px 0 0 #000,2px 0 0 #000,0 -2px 0 #000,0 2px 0 #000,-2px -2px 0 #000,2px 2px 0 #000,-2px 2px 0 #000,2px -2px 0 #000;--sp-1:6px;--sp-3:18px;--tap:44px;--rim:2px;--u:3px;--c-panel-deep:#060d18;--c-ink:#e7f2ff;--c-line:#f2f8ff;--c-rim:#050b14;}" +
                        /* Chitchatter draws its own Send pill; keep Enter-only. */
                        "#root button[aria-label=\"Send\"]{display:none !important}" +
                        /* Your line: same transparent cell as system rows, own tint via sender span. */
                        "#root div.Message.ov-own>div:last-child{font-family:var(--font-pixel);font-size:var(--px-2);line-height:calc(28 / 24);font-weight:400;letter-spacing:0;text-align:left;text-shadow:var(--outline);-webkit-font-smoothing:none;font-smooth:never;display:inline;background:transparent;border:none;box-shadow:none;min-height:0;padding:0;margin:0;display:inline !important;text-decoration:none;cursor:default;}" +
                        "#root div.Message.ov-own>div:last-child{color:#facc88 !important;}" + "#root div.Message.ov-own>div:last-child p{font-size:24px !important;color:#facc88 !important;}" + "#root div.Message{display:block !important;background:transparent !important;border:none !important;box-shadow:none !important;margin:0 0 8px !important;padding:0 !important;text-align:left !important;}" + "#root div.Message>span:first-child{display:inline !important;}" + "#root div.Message p{display:inline !important;margin:0 !important;padding:0 !important;}" + "#root div.Message>span:first-child>span:first-child::after{content:\": \" !important;}" +
                        "#root div.Message.ov-own>span:first-child{font-size:18px !important;color:#30dad8 !important;text-shadow:var(--outline);}" +
                        "#root div.Message:not(.ov-own)>span:first-child{font-size:18px !important;text-shadow:var(--outline);}" +
                        // Other players' messages use the same pixel face.
                        "#root div.Message:not(.ov-own)>div:last-child{font-family:var(--font-pixel);font-size:24px !important;line-height:1.25;letter-spacing:0;text-align:left;text-shadow:var(--outline);-webkit-font-smoothing:none;font-smooth:never;display:inline;background:transparent;border:none;box-shadow:none;min-height:0;padding:0;margin:0;display:inline !important;}" +
                        "#root .mui-fixed{display:none !important}#root main{margin-left:0 !important;}#root hr{border-color:transparent !important;}#root div:has(>div>textarea){flex:1 1 auto !important;min-width:0 !important;width:100% !important;}" +
                        "#root fieldset,#root legend{display:none !important;}#root [class*=MuiDrawer-paper]{display:none !important;}" +
                        "#root div[class*=Room]>div:first-child>div[style]{display:block !important;}" +
                        "#root textarea[placeholder=\"Your message\"]{padding:0 !important;}" +
                        "#root div.Message{display:flex !important;align-items:baseline !important;flex-wrap:wrap !important;column-gap:0.4em !important;}" +
                        "#root div.Message>div:last-child{float:none !important;max-width:100% !important;}" +
                        // Chitchatter stamps a pixel line-height on each sender span; taller
                        // than the text line, pushing the name up against the row above.
                        "#root div.Message>span:first-child{line-height:1.2 !important;}" +
                        "#root div.Message>span:first-child,#root div.Message>span:first-child *{color:#f4e6b0 !important;}" +
                        "#root div.Message.ov-own>span:first-child,#root div.Message.ov-own>span:first-child *{color:#facc88 !important;}" +
                        "#root div.Message>div:last-child,#root div.Message>div:last-child *{color:#ffffff !important;}" +
                        "#root div.Message>div:last-child p,#root div.Message>div:last-child p *{font-size:24px !important;line-height:1.25 !important;}" +
                        "#root div.Message>span:first-child,#root div.Message>span:first-child *{font-size:24px !important;line-height:1.25 !important;}" +
                        "#root div.Message.ov-own>span:first-child,#root div.Message.ov-own>span:first-child *,#root div.Message:not(.ov-own)>span:first-child,#root div.Message:not(.ov-own)>span:first-child *{font-size:24px !important;}" +
                        "#root div.Message>div:last-child{flex:1 1 auto !important;min-width:0 !important;overflow-wrap:anywhere !important;}" +
                        "#root div.Message>div:last-child p{white-space:normal !important;overflow-wrap:anywhere !important;word-break:break-word !important;}" +
                        "#root .ChatTranscript{overflow-x:hidden !important;}";
                }
                catch { chatCssCache = ""; }
            }
            // The ?? "" is a guard so callers never get null, even though the block above always
            // sets the cache.
            return chatCssCache ?? "";
        };
        // The settings are reset before loading: chat.json is read first, then environment
        // variables override each value they set.
        chatCssCache = null;
        wsUrl = "";
        wsSecret = "";
        try
        {
            // chat.json sits beside the binary and may carry "wsUrl" and "secret" strings. A
            // missing file keeps the empty defaults. A parse error or a non-string value stops
            // reading at that point and keeps whatever was already read.
            string cf = Path.Combine(AppContext.BaseDirectory, "chat.json");
            if (File.Exists(cf))
            {
                using (var cj = JsonDocument.Parse(File.ReadAllText(cf)))
                {
                    JsonElement jel;
                    if (cj.RootElement.TryGetProperty("wsUrl", out jel)) wsUrl = jel.GetString() ?? "";
                    if (cj.RootElement.TryGetProperty("secret", out jel)) wsSecret = jel.GetString() ?? "";
                }
            }
        }
        catch { }
        try
        {
            // A variable that is set, even to an empty string, replaces the file value; only an
            // unset variable keeps it. For example, MELNOZO_WS_URL set to "" turns chat off.
            wsUrl = Environment.GetEnvironmentVariable("MELNOZO_WS_URL") ?? wsUrl;
            wsSecret = Environment.GetEnvironmentVariable("MELNOZO_WS_SECRET") ?? wsSecret;
        }
        catch { }
        // Signs a short-lived HS256 JSON Web Token. wsSecret must be base64 text; it is decoded
        // into the HMAC key on every call, and a decode error throws to the caller. The claims are
        // sub, name, realm, ver 1, issued-at and expiry 60 seconds later in Unix seconds, plus a
        // random jti of 32 lowercase hex characters. Example: iat 1000 gives exp 1060.
        Func<string, string, string, string> mintTicket = (string uid, string name, string realm) =>
        {
            byte[] kb = Convert.FromBase64String(wsSecret);
            const long ttlSec = 60;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new
            {
                sub = uid,
                name = name,
                realm = realm,
                ver = 1,
                iat = now,
                exp = now + ttlSec,
                jti = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
            };
            // The header text is fixed, so its base64url segment is identical on every call.
            string header = "{\"alg\":\"HS256\",\"typ\":\"JWT\"}";
            string payload = JsonSerializer.Serialize(claims);
            string h = Base64Url(Encoding.UTF8.GetBytes(header));
            string p = Base64Url(Encoding.UTF8.GetBytes(payload));
            using (var mac = new System.Security.Cryptography.HMACSHA256(kb))
            {
                // The signature covers "header.payload" in their base64url form, as in the JWS
                // compact format. The result is three dot-separated segments.
                string sig = Base64Url(mac.ComputeHash(Encoding.ASCII.GetBytes(h + "." + p)));
                return h + "." + p + "." + sig;
            }
        };
        // Chat is enabled only when both the URL and the secret are non-empty, and off is always
        // the opposite of enabled. The secret is never included in the reply.
        app.MapGet("/api/plus/chat-info", () =>
            Results.Json(new
            {
                enabled = wsUrl.Length > 0 && wsSecret.Length > 0,
                wsUrl = wsUrl,
                off = (wsUrl.Length == 0 || wsSecret.Length == 0)
            }));

        // Chat ticket: the identity comes from the panel (two tries), else from
        // a fallback name; the display name is pinned in chat-name.txt.
        app.MapGet("/api/plus/ws-ticket", async (string? realm, string? role) =>
        {
            // The realm is trimmed, lowercased and limited to eu, us or test. Anything else,
            // including a missing value, becomes eu.
            string r = (realm ?? "").Trim().ToLowerInvariant();
            if (r != "eu" && r != "us" && r != "test") r = "eu";
            string uid = "", name = "";
            // Up to two attempts, each with a 2.5 s timeout and a 750 ms pause after a failed one.
            // An unreachable panel therefore costs about 2 × (2.5 + 0.75) = 6.5 s. A reply that
            // has a name but no uid counts as a failure, but the name is kept for the fallback.
            for (int attempt = 0; attempt < 2 && uid.Length == 0; attempt++)
            {
                try
                {
                    // A separate short-lived HttpClient with its own 2.5 s timeout is used here,
                    // not the shared 30 s client.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2.5) })
                    {
                        string raw = await http.GetStringAsync(
                            $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/chat-identity");
                        using (var doc = JsonDocument.Parse(raw))
                        {
                            if (doc.RootElement.TryGetProperty("uid", out JsonElement ju)) uid = ju.GetString() ?? "";
                            if (doc.RootElement.TryGetProperty("name", out JsonElement jn)) name = jn.GetString() ?? "";
                        }
                    }
                }
                catch { }
                if (uid.Length == 0) await Task.Delay(750);
            }
            // Fallback identity: the panel's name if one came back, else chat-name.txt, else
            // "Player". The uid is SHA-256 of the lowercased name plus "_melnozo",
            // base64url-encoded and cut to 22 characters. The same name therefore gives the same
            // uid on every run, and "Alice" and "alice" share a uid.
            if (uid.Length == 0)
            {
                string fallback = (name ?? "").Trim();
                if (fallback.Length == 0)
                {
                    try
                    {
                        string nf = Path.Combine(AppContext.BaseDirectory, "chat-name.txt");
                        if (File.Exists(nf)) fallback = File.ReadAllText(nf).Trim();
                    }
                    catch { }
                }
                if (fallback.Length == 0) fallback = "Player";
                byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(fallback.ToLowerInvariant() + "_melnozo"));
                // The 32 hash bytes give 43 base64url characters. The first 22 keep 132 bits of
                // the hash.
                uid = Base64Url(hash).Substring(0, 22);
                name = fallback;
            }
            // Control characters are removed, runs of spaces collapse to one, and the result is
            // capped at 24 characters. Example: "a\t  b" loses the tab, becomes "a  b", then "a
            // b".
            string display = new string((name ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            while (display.Contains("  ")) display = display.Replace("  ", " ");
            if (display.Length > 24) display = display.Substring(0, 24);
            // chat-name.txt pins the display name. If the file exists and is not blank, its
            // trimmed text, capped at 24 characters, replaces the name. If the file is absent and
            // a name is known, that name is written so later calls reuse it. File errors are
            // ignored.
            string namePath = Path.Combine(AppContext.BaseDirectory, "chat-name.txt");
            try
            {
                if (File.Exists(namePath))
                {
                    string saved = File.ReadAllText(namePath).Trim();
                    if (saved.Length > 0) display = saved.Length <= 24 ? saved : saved.Substring(0, 24);
                }
                else if (display.Length > 0)
                {
                    File.WriteAllText(namePath, display);
                }
            }
            catch { }
            // Reached when neither the name nor the file gave any text.
            if (display.Length == 0) display = "Player";
            // role=ui rehashes the uid with "_ui". A ui-role connection thus gets a uid that
            // differs from the plain one for the same player but stays stable across calls.
            if (string.Equals(role, "ui", StringComparison.OrdinalIgnoreCase))
            {
                byte[] uiHash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(uid + "_ui"));
                uid = Base64Url(uiHash).Substring(0, 22);
            }
            // Without chat settings the reply is still ok, with an empty ticket and off:true, so
            // clients can show the resolved name while chat stays off.
            if (wsUrl.Length == 0 || wsSecret.Length == 0)
                return Results.Json(new { ok = true, ticket = "", wsUrl = "", name = display, uid = uid, realm = r, off = true });
            try
            {
                return Results.Json(new { ok = true, ticket = mintTicket(uid, display, r), wsUrl = wsUrl, name = display, uid = uid, realm = r });
            }
            catch (Exception ex)
            {
                // Ticket failures, such as a secret that is not valid base64, come back as
                // ok:false with the message instead of a server error.
                return Results.Json(new { ok = false, error = "ticket: " + ex.Message });
            }
        });

        // Chat styles as a stylesheet; ?dbg reports where the fonts are looked up.
        app.MapGet("/api/plus/chat-css", (HttpRequest req) =>
        {
            // Any dbg query key, even an empty one, switches the reply to a JSON report. It lists
            // the base, web-root and working directories and whether a fonts folder exists under
            // the base directory and the web root.
            if (req.Query.ContainsKey("dbg"))
            {
                string fontDir = Path.Combine(AppContext.BaseDirectory, "wwwroot", "fonts");
                return Results.Json(new
                {
                    baseDir = AppContext.BaseDirectory,
                    webRoot = MelnozoServer.WebRoot,
                    cwd = Directory.GetCurrentDirectory(),
                    baseFonts = Directory.Exists(fontDir),
                    webRootFonts = !string.IsNullOrEmpty(MelnozoServer.WebRoot) && Directory.Exists(Path.Combine(MelnozoServer.WebRoot, "fonts"))
                });
            }
            // The stylesheet comes from chatCss, so the first request pays for reading and
            // encoding the fonts.
            return Results.Content(chatCss(), "text/css");
        });

        // One HttpClient with a 30 s timeout is shared by every proxy handler below and lives as
        // long as the process.
        var plusHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The assembly's module version id, as 32 hex digits without dashes. Appended as ?v= to
        // script URLs, it changes whenever the compiled assembly changes, so browsers fetch the
        // new scripts.
        chatVersion = WebAsm.ManifestModule.ModuleVersionId.ToString("N");

        // Own chat tab at /chat: a bare page carrying the overlay chat scripts.
        app.MapGet("/chat", () =>
        {
            // This page supplies only elements with fixed ids (chat pane, log, input, mode and
            // count, and a hidden roster) and their styles. All behaviour comes from the two
            // scripts at the end of the body, which load after those elements exist.
            string html =
                "<!doctype html><html><head><meta charset=\"utf-8\">\n" +
                "<style>\n" +
                "html,body{margin:0;background:transparent;color:#eaf2ff;" +
                "font-family:system-ui,sans-serif;font-size:12px}\n" +
                "#ov-chatpane{display:flex;flex-direction:column;height:100vh;overflow:hidden}\n" +
                ".ov-chat-head{display:flex;justify-content:space-between;align-items:baseline;" +
                "padding:2px 6px;border-bottom:1px solid rgba(242,248,255,.2);color:#9fd7ff}\n" +
                "#ov-chat-log{flex:1 1 auto;min-height:0;overflow-y:auto;padding:4px 6px;" +
                "line-height:1.35}\n" +
                "#ov-chat-log .ov-n{color:#f4e6b0}#ov-chat-log .ov-n.ov-me{color:#facc88}\n" +
                "#ov-chat-log .ov-sys{color:#4fc3ff}#ov-chat-log .ov-err{color:#ff9b9b}#ov-chat-log .ov-t{color:#d6d6d6}#ov-chat-log .ov-row.ov-posline .ov-t{color:#d6d6d6;font-weight:600}\n" +
                "#ov-chat-log .ov-t{color:#d6d6d6}\n" +
                "#ov-chat-inputwrap{border-top:1px solid rgba(242,248,255,.25);padding:2px 4px}\n" +
                "#ov-chat-input{width:100%;background:transparent;border:0;" +
                "outline:0;color:#d6d6d6;caret-color:#4fe3ff;font:inherit}\n" +
                "</style></head><body>\n" +
                "<div id=\"ov-chatpane\">\n" +
                "  <div class=\"ov-chat-head\"><span id=\"ov-chat-mode\">WORLD</span>" +
                "<span id=\"ov-chat-count\">0</span></div>\n" +
                "  <div id=\"ov-chat-log\"></div>\n" +
                "  <div id=\"ov-chat-inputwrap\"><input id=\"ov-chat-input\" " +
                "autocomplete=\"off\" spellcheck=\"false\" maxlength=\"500\" /></div>\n" +
                "</div>\n" +
                "<div id=\"ov-roster\" style=\"display:none\"><div class=\"ov-roster-head\">ONLINE " +
                "<span id=\"ov-roster-count\">0</span></div><div id=\"ov-roster-list\"></div></div>\n" +
                "<script src=\"/js/melnozo-player-command.js?v=" + chatVersion + "\"></script>\n" +
                "<script src=\"/js/melnozo-ws.js?v=" + chatVersion + "\"></script>\n" +
                "</body></html>";
            return Results.Content(html, "text/html");
        });

        // Avatar endpoint: position for the overlay, proxied to the panel.
        app.MapGet("/api/plus/pos", async () =>
        {
            // Failures are not caught here. A refused connection, a timeout or a non-success panel
            // status throws out of GetStringAsync and surfaces as a server error.
            string s = await plusHttp.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/pos");
            return Results.Content(s, "application/json");
        });

        // Chat commands max/items/class go to the panel's command API.
        // Local overlay requests only (loopback host and caller, command header set).
        async Task<IResult> ProxyChatCommand(HttpContext ctx, string path)
        {
            // Both the Host header and the TCP peer must be local, and the command header must
            // equal "1". Example: a loopback peer whose request names some other host is refused
            // with a 403 JSON body.
            string host = ctx.Request.Host.Host;
            bool localHost = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                (IPAddress.TryParse(host, out IPAddress hostIp) && IPAddress.IsLoopback(hostIp));
            IPAddress remote = ctx.Connection.RemoteIpAddress;
            if (!localHost || remote == null || !IPAddress.IsLoopback(remote) ||
                ctx.Request.Headers["X-CWO-Command"] != "1")
                return Results.Json(new { ok = false, error = "local overlay requests only" }, statusCode: 403);
            // The forwarded POST has no body, only the command header re-added. The client's abort
            // token cancels the upstream call.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/{path}");
            req.Headers.Add("X-CWO-Command", "1");
            using var reply = await plusHttp.SendAsync(req, ctx.RequestAborted);
            string body = await reply.Content.ReadAsStringAsync(ctx.RequestAborted);
            // The panel's body and status code are passed back unchanged.
            return Results.Content(body, "application/json", null, (int)reply.StatusCode);
        }
        app.MapPost("/api/plus/max", (Delegate)((HttpContext ctx) => ProxyChatCommand(ctx, "max")));
        // Route constraints: page must be an integer of at least 1 and cls an integer from 1 to 4.
        // Other values do not match these routes.
        app.MapPost("/api/plus/items/{page:int:min(1)}", (HttpContext ctx, int page) => ProxyChatCommand(ctx, "items/" + page));
        app.MapPost("/api/plus/class/{cls:int:range(1,4)}", (HttpContext ctx, int cls) => ProxyChatCommand(ctx, "class/" + cls));

        // Daylight switching: proxy to the panel. Loopback only.
        app.MapPost("/api/plus/daylight/{phase}", async (string phase, HttpContext ctx) =>
        {
            // Only the TCP peer address is checked. A non-loopback caller gets a bare 403 with no
            // body.
            System.Net.IPAddress ip = ctx.Connection.RemoteIpAddress;
            if (ip == null || !System.Net.IPAddress.IsLoopback(ip))
                return Results.StatusCode(403);
            // The match is exact and case-sensitive, so "Day" gets a 400 with a hint.
            if (phase != "day" && phase != "night")
                return Results.BadRequest(new { ok = false, error = "use /day or /night" });
            // The POST to the panel carries no body. The panel's status code is passed through.
            using var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/daylight/{phase}", null, ctx.RequestAborted);
            string body = await reply.Content.ReadAsStringAsync(ctx.RequestAborted);
            return Results.Content(body, "application/json", null, (int)reply.StatusCode);
        });

        // Character rename: proxied to the panel.
        app.MapPost("/api/plus/name", async (System.Text.Json.JsonElement change, HttpContext ctx) =>
        {
            // Loopback-only: refuse any outside traffic.
            System.Net.IPAddress ip = ctx.Connection.RemoteIpAddress;
            if (ip == null || !System.Net.IPAddress.IsLoopback(ip))
                return Results.StatusCode(403);
            // The incoming JSON value is bound as a JsonElement and posted on as JSON. The panel's
            // status code and body are returned unchanged.
            using var reply = await plusHttp.PostAsJsonAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/name", change, ctx.RequestAborted);
            string body = await reply.Content.ReadAsStringAsync(ctx.RequestAborted);
            return Results.Content(body, "application/json", null, (int)reply.StatusCode);
        });

        // Saved warp destinations, proxied to the panel.
        app.MapGet("/api/plus/warps", async (bool? refresh) =>
        {
            // refresh=true is passed through to the panel, which binds it as a bool.
            string path = $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/warps"
                + (refresh == true ? "?refresh=true" : "");
            // refresh=false and a missing refresh both send the plain path. A non-success panel
            // status throws and surfaces as a server error.
            string s = await plusHttp.GetStringAsync(path);
            return Results.Content(s, "application/json");
        });

        // Add a warp destination (proxied to the panel).
        app.MapPost("/api/plus/warps/add", async (HttpRequest req) =>
        {
            // The raw body is read as text and reposted as UTF-8 JSON without checking it. The
            // panel's body comes back with the default 200 status whatever status the panel sent.
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/warps/add",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // waitSeconds defaults to 120 when it is absent. The reply is always ok:true, and
        // gameRunning carries PlayViaOfficial's result.
        app.MapPost("/api/plus/play-official", (int? waitSeconds, GameLaunchService g) =>
            Results.Json(new { ok = true, gameRunning = g.PlayViaOfficial(waitSeconds.GetValueOrDefault(120)) }));

        // Delete a warp destination (proxied to the panel).
        app.MapPost("/api/plus/warps/del", async (HttpRequest req) =>
        {
            // Same forwarding as warps/add, to the panel's warps/del. The panel's status code is
            // not passed on.
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/warps/del",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // Proxy /api/cwo/friend to the panel.
        app.MapPost("/api/plus/friend", async (HttpRequest req) =>
        {
            // The body is reposted unchanged. Only the panel's text is returned, always with
            // status 200.
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/friend",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // Origins (list, lookup, add, delete), proxied to the panel.
        app.MapGet("/api/plus/origins", async () =>
        {
            // A plain GET pass-through. Panel errors throw.
            string s = await plusHttp.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/origins");
            return Results.Content(s, "application/json");
        });

        app.MapGet("/api/plus/origins/lookup", async (string? value) =>
        {
            // The value is escaped, so spaces, '&' or '?' in it cannot change the panel's query. A
            // null value sends an empty one.
            string s = await plusHttp.GetStringAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/origins/lookup?value="
                + Uri.EscapeDataString(value ?? ""));
            return Results.Content(s, "application/json");
        });

        app.MapPost("/api/plus/origins/add", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            // Same body forwarding as the warp routes. The panel's status is not passed on.
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/origins/add",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });
        app.MapPost("/api/plus/origins/del", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            // Same as origins/add, to the panel's origins/del.
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/origins/del",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        app.MapGet("/plus/chat", async () =>
        {
            // This default room id is used when the panel is unreachable, has no url, or its url
            // yields no last path segment.
            string id = "cwo_eu-chat";
            try
            {
                string raw = await plusHttp.GetStringAsync(
                    $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/chat-room");
                using (var doc = JsonDocument.Parse(raw))
                {
                    JsonElement e;
                    // A missing url becomes "", and constructing a Uri from "" throws into the
                    // catch, so the default stays. Example: a url whose path is /public/my-room
                    // yields the id my-room.
                    string watchUrl =
                        doc.RootElement.TryGetProperty("url", out e) ? (e.GetString() ?? "") : "";
                    var parts = new Uri(watchUrl).AbsolutePath
                        .Trim('/').Split('/', StringSplitOptions.None);
                    if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[parts.Length - 1]))
                        id = parts[parts.Length - 1];
                }
            }
            catch { }
            // A temporary redirect (permanent is false), so browsers do not remember a room that
            // the panel may later change.
            return Results.Redirect("/public/" + Uri.EscapeDataString(id), false);
        });

        // Per-room chat page: fetch the chitchatter room page, point its assets
        // at chitchatter.im and inject the overlay scripts and styles.
        app.MapGet("/public/{room}", async (string room, HttpContext ctx) =>
        {
            // A blank room falls back to the default id. Otherwise the id is trimmed.
            string roomid = string.IsNullOrWhiteSpace(room) ? "cwo_eu-chat" : room.Trim();
            // The room id is escaped before it goes into the upstream URL.
            string url = "https://chitchatter.im/?/public/" + Uri.EscapeDataString(roomid);
            string html;
            try
            {
                // Uses the shared 30 s client. A non-success status is not rejected by itself;
                // only a blank body, or one with no '<', gives a 502 that reports the upstream
                // status.
                using var up = await plusHttp.GetAsync(url);
                html = await up.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(html) || !html.Contains('<'))
                    return Results.Content($"chat upstream empty (status {(int)up.StatusCode})", "text/plain", null, 502);
            }
            catch (Exception ex)
            {
                // A network failure or timeout also gives a 502, carrying the exception message as
                // plain text.
                return Results.Content("chat upstream unreachable: " + ex.Message, "text/plain", null, 502);
            }
            // Root-relative src and href values are made absolute on the chitchatter host, so the
            // page's assets load from upstream while the page is served from here. The lookahead
            // skips protocol-relative "//" URLs. Example: src="/static/app.js" gets the upstream
            // origin in front.
            html = Regex.Replace(html, "(src|href)=\"/(?!/)", "$1=\"https://chitchatter.im/");
            // urlroom is placed inside a JavaScript string literal. Only ids made of letters,
            // digits, '_' and '-' are used there; any other id becomes the default room in the
            // script.
            string urlroom = Regex.IsMatch(roomid, "^[A-Za-z0-9_-]+$") ? roomid : "cwo_eu-chat";
            // Wraps history.pushState and replaceState. An absolute URL argument is cut to its
            // path, query and hash, and an empty or "/" URL becomes /public/<room>. The upstream
            // app's navigation therefore stays on this host's /public route. If the wrapper itself
            // throws, the original method is called with the untouched arguments.
            string urlboot =
                "<script>(function(){var R='ROOMID';" +
                "function f(o){return function(){try{var a=Array.prototype.slice.call(arguments);" +
                "if(a.length>2&&typeof a[2]==='string'&&/^[a-z]+:\\/\\//i.test(a[2])){var l=document.createElement('a');l.href=a[2];" +
                "a[2]=l.pathname+l.search+l.hash;}if(a.length>2&&typeof a[2]==='string'&&(a[2]===''||a[2]==='/')){" +
                "a[2]='/public/'+R;}return o.apply(this,a);}catch(e){try{return o.apply(this,arguments);}catch(e2){}}}};" +
                "try{History.prototype.replaceState=f(History.prototype.replaceState);" +
                "History.prototype.pushState=f(History.prototype.pushState);}catch(e){}})();</script>"
                .Replace("var R='ROOMID'", "var R='" + urlroom + "'");
            string ovScripts = "<script src=\"/js/melnozo-net.js\"></script><script src=\"/js/melnozo-player-command.js?v=" + chatVersion + "\"></script><script src=\"/js/melnozo-chatcmd.js?v=" + chatVersion + "\"></script>";
            // The head insert is, in order: overlay scripts, the history wrapper, then the cached
            // stylesheet. The wrapper is thus in place before the upstream scripts later in the
            // page run.
            string head = ovScripts + urlboot + "<style id=\"melnozo-chat-style\">" + chatCss() + "</style>";
            int headStart = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headStart >= 0)
            {
                // Looking for the next '>' handles a head tag that has attributes. If no '>'
                // follows, or there is no head tag at all, the insert goes at the very start of
                // the document.
                int gt = html.IndexOf('>', headStart);
                if (gt >= 0) html = html.Substring(0, gt + 1) + head + html.Substring(gt + 1);
                else html = head + html;
            }
            else html = head + html;
            // Runs once per window because of the __melnozoStrip flag. tick runs every second and
            // on any DOM change under #root. It marks messages whose author contains the session
            // or generated name as ov-own, strips "(word word)" suffixes from leaf text, hides
            // call, camera, screen, microphone and mute buttons, and removes join, leave and
            // connection alerts. It also closes the peer list once, widens the message box, drops
            // the drawer, and hides the warning and username blocks. init reads the own name from
            // /api/plus/social and the generated name from chitchatter's IndexedDB record, then
            // ticks once.
            const string bottomScripts =
                "<script src=\"/js/melnozo-peer-names.js\"></script><script>(function(){if(window.__melnozoStrip)return;window.__melnozoStrip=true;var sessionName='',generatedSelf='';" +
                "function authorFull(m){try{var b=m.querySelector('span span');if(!b)return '';return (b.textContent||'').trim();}catch(e){return '';}}" +
                "function strip(){try{var els=document.querySelectorAll('#root span,#root p,#root div');for(var i=0;i<els.length;i++){var el=els[i];" +
                "if(el.children.length>0)continue;var t=el.textContent;if(!t||t.indexOf('(')<0||t.indexOf(')')<0)continue;" +
                "if(/\\([a-z]+ [a-z]+\\)/i.test(t)){el.textContent=t.replace(/\\s*\\([a-z]+ [a-z]+\\)/gi,'');}}}catch(e){}}" +
                "function mark(){try{var msgs=document.querySelectorAll('#root div.Message');for(var i=0;i<msgs.length;i++){var m=msgs[i];if(m.classList.contains('ov-own'))continue;var a=authorFull(m);if(a==='')continue;if((generatedSelf&&a.indexOf(generatedSelf)>=0)||(sessionName&&a.indexOf(sessionName)>=0)){m.classList.add('ov-own');}}}catch(e){}}" +
                "function tick(){mark();strip();cleanup();}" +
                "function cleanup(){try{var btns=document.querySelectorAll('button[aria-label]');for(var i=0;i<btns.length;i++){var a=(btns[i].getAttribute('aria-label')||'').toLowerCase();if(a.indexOf('call')>=0||a.indexOf('camera')>=0||a.indexOf('screen')>=0||a.indexOf('microphone')>=0||a.indexOf('mute')>=0){btns[i].style.display='none';}}" +
                "var alerts=document.querySelectorAll('[role=\"alert\"]');for(var k=0;k<alerts.length;k++){var t=alerts[k].textContent||'';if(t.indexOf('has joined the room')>=0||t.indexOf('has left the room')>=0||t.indexOf('network connection')>=0||t.indexOf('Relay server')>=0||t.indexOf('Pairing server')>=0){alerts[k].remove();}}" +
                "var pc=document.querySelector('button[aria-label=\"Close peer list\"]');if(pc){if(!window.__peerClosed){pc.click();window.__peerClosed=true;}}else{window.__peerClosed=false;}" +
                // Let the message box and its wrappers span the full row.
                "try{var ta2=document.querySelector('textarea[placeholder=\"Your message\"]');if(ta2){ta2.style.width='100%';var pp=ta2.parentElement;var dd=0;while(pp&&dd<6){pp.style.minWidth='0';pp.style.width='100%';if(pp.tagName==='FORM')break;pp=pp.parentElement;dd++;}}}catch(e5){}\n" +
                // Remove the MUI drawer so it cannot cover the chat pane.
                "try{var dw=document.querySelectorAll('#root [class*=MuiDrawer-root]');for(var wd=0;wd<dw.length;wd++){dw[wd].remove();}}catch(e4){}" +
                "try{var els2=document.querySelectorAll('#root span,#root p,#root div');" +
                "var badTexts=['Partial network connection','Relay server is unavailable','Pairing server is unavailable','No network connection'];" +
                "for(var q2=0;q2<els2.length;q2++){var L2=els2[q2];if(L2.children.length!==0)continue;" +
                "var T2=(L2.textContent||'').trim();var hit=false;for(var b2=0;b2<badTexts.length;b2++){if(T2.indexOf(badTexts[b2])>=0){hit=true;break;}}" +
                "if(!hit)continue;var P2=L2.parentElement;for(var d2=0;d2<4&&P2;d2++){if(P2.id==='root')break;" +
                "if(P2.querySelector&&P2.querySelector('textarea'))break;" +
                "if(P2.className&&P2.className.indexOf&&P2.className.indexOf('ChatTranscript')>=0)break;" +
                "P2=P2.parentElement;}if(P2&&P2.id!=='root'&&!(P2.querySelector&&P2.querySelector('textarea')))P2.style.display='none';}}catch(e3){}" +
                // Hide the chitchatter username input (its own MUI FormControl).
                "try{var labs=document.querySelectorAll('#root span,#root p,#root div,#root label');for(var q=0;q<labs.length;q++){var L=labs[q];if(L.children.length!==0)continue;" +
                "if((L.textContent||'').trim()!=='Your username')continue;var P=L.parentElement;for(var d=0;d<5&&P;d++,P=P.parentElement){" +
                "if(P.querySelector&&P.querySelector('input')){P.style.display='none';break;}}}}catch(e2){}}catch(e){}}" +
                "async function init(){try{var r=await fetch('/api/plus/social',{cache:'no-store'});" +
                "if(r.ok){var j=await r.json();sessionName=j.name||'';" +
                "if(!sessionName){var fl=j.friends||[];for(var i=0;i<fl.length;i++){if(fl[i].uid===j.uid){sessionName=fl[i].name||'';break;}}}}}catch(e){}" +
                "try{var open=indexedDB.open('chitchatter');var db=await new Promise(function(res,rej){open.onsuccess=function(){res(open.result);};open.onerror=function(){rej(open.error);};});" +
                "var tx=db.transaction(['keyvaluepairs'],'readonly');var st=tx.objectStore('keyvaluepairs');" +
                "var rec=await new Promise(function(res,rej){var q=st.openCursor();q.onsuccess=function(){res(q.result?q.result.value:null);};q.onerror=function(){rej(q.error);};});" +
                "if(rec&&rec.userId&&window.__melnozoPeerName)generatedSelf=window.__melnozoPeerName(rec.userId);" +
                "}catch(e){}tick();}" +
                "setInterval(tick,1000);" +
                "try{new MutationObserver(tick).observe(document.getElementById('root')||document.body,{childList:true,subtree:true,characterData:true});}catch(e){}" +
                "init();})();</script>";
            // Inserted before the last </body>, so the script runs after the upstream markup. It
            // is appended at the end when no </body> is found.
            int bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            html = bodyEnd >= 0 ? html.Substring(0, bodyEnd) + bottomScripts + html.Substring(bodyEnd) : html + bottomScripts;
            // Set here directly. The OnStarting hook would also add no-store for this text/html
            // reply.
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Content(html, "text/html");
        });

        // Chat identity, proxied to the panel.
        app.MapGet("/api/plus/social", async () =>
        {
            // Returns the panel's identity JSON as-is. The injected page script reads name, uid
            // and friends from it.
            string raw = await plusHttp.GetStringAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/chat-identity");
            return Results.Content(raw, "application/json");
        });

        // The catch-all {*rest} lets nested paths such as "a/b.mp3" through to the chitchatter
        // sounds folder. The content type follows the extension: .aac, .mp3, or octet-stream
        // otherwise. Any failure, including a non-success upstream status, gives a 404.
        app.MapGet("/sounds/{*rest}", async (string rest) =>
        {
            try
            {
                byte[] bytes = await plusHttp.GetByteArrayAsync(
                    "https://chitchatter.im/sounds/" + rest);
                string ct = (rest ?? "").EndsWith(".aac", StringComparison.OrdinalIgnoreCase) ? "audio/aac" :
                    (rest ?? "").EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? "audio/mpeg" :
                    "application/octet-stream";
                return Results.Bytes(bytes, ct);
            }
            catch
            {
                return Results.NotFound();
            }
        });

        app.MapGet("/api/plus/teleport", async () =>
        {
            // Teleport state is passed through from the panel unchanged. Errors throw.
            string s = await plusHttp.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/teleport");
            return Results.Content(s, "application/json");
        });

        // Same raw body forwarding as the warp routes, to the panel's teleport endpoint. The reply
        // is always status 200.
        app.MapPost("/api/plus/teleport", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/teleport",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // Travel requests are forwarded the same way. The panel's status is not passed on.
        app.MapPost("/api/plus/travel", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/travel",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });


        // Seed preview, proxied to the panel.
        app.MapGet("/api/plus/seed", async () =>
        {
            // Plain pass-through of the panel's seed data under the /api/plus prefix.
            string s = await plusHttp.GetStringAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/seed");
            return Results.Content(s, "application/json");
        });

        // Same-origin twin of the panel's /api/seed for the seed preview pages.
        app.MapGet("/api/seed", async () =>
        {
            // Forwards to the panel's /api/seed, not /api/cwo/seed.
            string s = await plusHttp.GetStringAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/seed");
            return Results.Content(s, "application/json");
        });

        // Same-origin restore hint for overlays; falls back to the local flag
        // when the panel cannot be reached.
        app.MapGet("/api/ov/notice", async () =>
        {
            try
            {
                // Uses the shared client, so a panel that accepts the connection but stalls delays
                // the fallback by up to 30 s.
                string s = await plusHttp.GetStringAsync(
                    $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/ov-restoring");
                return Results.Content(s, "application/json");
            }
            catch
            {
                // The fallback reply has only the restoring property.
                return Results.Json(new { restoring = MelnozoOvNotice.Restoring });
            }
        });

        // Seed viewer pages and model catalogs, served from wwwroot.
        app.MapGet("/seedpreview", () =>
        {
            // Each page is read through WebFile on every request, so edits to the wwwroot copy
            // show without a restart. A missing file gives a 404.
            byte[] b = WebFile("seedpreview.html");
            return b != null
                ? Results.File(b, "text/html; charset=utf-8")
                : Results.NotFound();
        });

        app.MapGet("/seedpreview3d", () =>
        {
            byte[] b = WebFile("seedpreview3d.html");
            return b != null
                ? Results.File(b, "text/html; charset=utf-8")
                : Results.NotFound();
        });

        app.MapGet("/voxelworld", () =>
        {
            byte[] b = WebFile("voxelworld.html");
            return b != null
                ? Results.File(b, "text/html; charset=utf-8")
                : Results.NotFound();
        });

        app.MapGet("/models.json", () =>
        {
            // Served with a JSON content type. The OnStarting hook also marks it no-store.
            byte[] b = WebFile("models.json");
            return b != null
                ? Results.File(b, "application/json; charset=utf-8")
                : Results.NotFound();
        });

        app.MapGet("/cwo-models.json", () =>
        {
            byte[] b = WebFile("cwo-models.json");
            return b != null
                ? Results.File(b, "application/json; charset=utf-8")
                : Results.NotFound();
        });

        // Shared by every modeltest request for the life of the process. It starts at MinValue, so
        // the first pick is always allowed.
        DateTime lastPickAt = DateTime.MinValue;
        // Model pick flow: validate {m, g}, enforce a 4 s gap between picks, then either post to
        // the hosted endpoint or write modelswap.txt under run-emu. In the local case the reply
        // then depends on marker files: pick-restart.txt asks for a relaunch, pick-kick.txt writes
        // a kick and a resync request, and with neither present only the swap file is written.
        app.MapPost("/api/plus/modeltest", async (HttpRequest req) =>
        {
            try {
            using var body = new StreamReader(req.Body);
            string text = await body.ReadToEndAsync();
            // The -1 defaults make a missing field fail validation. A non-numeric field throws in
            // GetInt32 and leaves that value, or the later one, unset.
            int m = -1, g = -1;
            try
            {
                using var doc = JsonDocument.Parse(text);
                JsonElement jm, jg;
                if (doc.RootElement.TryGetProperty("m", out jm)) m = jm.GetInt32();
                if (doc.RootElement.TryGetProperty("g", out jg)) g = jg.GetInt32();
            }
            catch { }
            // m must be 0..255 and g must be 0 or 1. Examples: {m:300,g:0} and {m:5} are both
            // rejected.
            if (m < 0 || m > 255 || (g != 0 && g != 1))
                return Results.Json(new { ok = false, error = "body must be {m:0..255, g:0|1}" });
            // This pair is refused before the timer check, so it does not start the 4 s wait.
            if (m == 12 && g == 1)
                return Results.Json(new { ok = false, error = "that form has no model in this client (it crashes the game) - pick another form" });
            // One switch at a time: reject a second pick within 4 seconds.
            TimeSpan elapsed = DateTime.UtcNow - lastPickAt;
            // A pick within 4 s of the last one is refused, and retryInMs holds the remaining wait
            // rounded up. Example: 2.5 s elapsed gives 1500 ms.
            if (elapsed.TotalSeconds < 4.0)
                return Results.Json(new {
                    ok = false,
                    error = "switch already in progress - wait ~1s",
                    retryInMs = (int)Math.Ceiling((4.0 - elapsed.TotalSeconds) * 1000)
                });
            // The timestamp is recorded before the work starts, so a pick that later fails still
            // blocks the next one for 4 s.
            lastPickAt = DateTime.UtcNow;
            string root = CwoRunRoot();
            // When melnozo.cfg sets modelpickhosted, the swap goes through the
            // hosted endpoint and no local files are written.
            bool hosted = false;
            try
            {
                // melnozo.cfg lives under the local application data folder. Only a JSON true for
                // modelpickhosted enables hosted mode; the string "true" or a parse error leaves
                // it off.
                string cfgpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvono", "CubeWorldOmega", "melnozo.cfg");
                if (File.Exists(cfgpath))
                {
                    using (JsonDocument cd = JsonDocument.Parse(File.ReadAllText(cfgpath)))
                        if (cd.RootElement.TryGetProperty("modelpickhosted", out JsonElement hv) && hv.ValueKind == JsonValueKind.True) hosted = true;
                }
            }
            catch { }
            if (hosted)
            {
                try
                {
                    string hpl = JsonSerializer.Serialize(new { m = m, g = g });
                    using (var cnt = new StringContent(hpl, Encoding.UTF8, "application/json"))
                    {
                        // Posts {m, g} to the hosted endpoint with the shared client. Success
                        // needs a success status and no ok:false in the reply. A reply that is not
                        // JSON keeps the status-based result and unchanged stays false.
                        var resp = await plusHttp.PostAsync("https://modelswap-host.example/api/emu/modelswap", cnt);
                        string rraw = await resp.Content.ReadAsStringAsync();
                        bool box_ok = resp.IsSuccessStatusCode;
                        bool unchanged = false;
                        try
                        {
                            using (JsonDocument rd = JsonDocument.Parse(rraw))
                            {
                                if (rd.RootElement.TryGetProperty("ok", out JsonElement rok) && !rok.GetBoolean()) box_ok = false;
                                if (rd.RootElement.TryGetProperty("unchanged", out JsonElement rc)) unchanged = rc.GetBoolean();
                            }
                        }
                        catch { }
                        if (!box_ok) return Results.Json(new { ok = false, error = "box modelswap failed: " + rraw });
                        // A successful hosted reply always reports restarted and autokick as true.
                        // Hosted mode returns before any local check or file write.
                        return Results.Json(new { ok = true, m = m, g = g, restarted = true, unchanged = unchanged, via = "hosted", autokick = true });
                    }
                }
                catch (Exception e)
                {
                    return Results.Json(new { ok = false, error = "box modelswap unreachable: " + e.Message });
                }
            }
            // Only the local path needs run-emu, which is why this check comes after the hosted
            // branch.
            if (root == null) return Results.Json(new { ok = false, error = "run-emu root not found" });
            string swapFile = Path.Combine(root, "modelswap.txt");
            // The swap request reads "swap <m> <g> <timestamp>", for example "swap 5 1 " followed
            // by a local yyyyMMdd-HHmmssfff stamp.
            await File.WriteAllTextAsync(swapFile,
                "swap " + m.ToString() + " " + g.ToString() + " " +
                DateTime.Now.ToString("yyyyMMdd-HHmmssfff"));
            // Give the swap file a moment, then read the active character for the reply.
            await Task.Delay(450);
            string targetChar = "";
            try
            {
                // A missing or unreadable active-char.txt leaves targetChar empty in the reply.
                targetChar = File.ReadAllText(Path.Combine(root, "active-char.txt")).Trim();
            }
            catch { }
            // changed is always true here, so unchanged is false in every local reply.
            bool changed = true;
            // With pick-restart.txt present, ask the panel to relaunch; fall back
            // to a relaunch request file beside run-mitm.
            string mitm = Path.Combine(Path.GetDirectoryName(root), "run-mitm");
            if (File.Exists(Path.Combine(root, "pick-restart.txt")))
            {
                bool relaunched = false;
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                    {
                        // A separate client with a 20 s timeout asks the panel to launch. Only a
                        // success status counts as relaunched, and exceptions leave it false.
                        var lr = await http.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/launch", new StringContent("{}", Encoding.UTF8, "application/json"));
                        if (lr.IsSuccessStatusCode) relaunched = true;
                    }
                }
                catch { }
                if (!relaunched)
                {
                    // run-mitm is created if it is missing. The relaunch request file carries a
                    // timestamp and a random suffix so that repeated requests differ.
                    try { System.IO.Directory.CreateDirectory(mitm); } catch { }
                    await File.WriteAllTextAsync(Path.Combine(mitm, "pickrelaunch.txt"), "pick " + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Random.Shared.Next(100000, 999999).ToString());
                }
                return Results.Json(new { ok = true, m = m, g = g, targetChar = targetChar, changed = changed, unchanged = false, via = relaunched ? "relaunch" : "relaunch-file", autokick = true });
            }
            // Without pick-kick.txt the swap file alone is the result: via "appearance" and
            // autokick false.
            if (!File.Exists(Path.Combine(root, "pick-kick.txt")))
                return Results.Json(new { ok = true, m = m, g = g, targetChar = targetChar, changed = changed, unchanged = false, via = "appearance", autokick = false });
            // kick.txt is written first, then the resync request. autokick reports whether the
            // resync file was written, which needs plus-x64.dll in run-mitm.
            await File.WriteAllTextAsync(Path.Combine(root, "kick.txt"),
                "kick " + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Random.Shared.Next(100000, 999999).ToString());
            // Best-effort resync request for the injected DLL.
            bool did = await RequestDllResync(root);
            return Results.Json(new { ok = true, m = m, g = g, targetChar = targetChar, changed = changed, unchanged = !changed, via = "kick", autokick = did });
            } catch (Exception ex) {
                // The outer catch turns unexpected failures, such as a failed swap-file write,
                // into an ok:false JSON reply instead of a server error.
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });
        // POST /api/plus/seed forwards to the panel's seedcmd endpoint, not to its seed endpoint.
        // The panel's status is not passed on.
        app.MapPost("/api/plus/seed", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/seedcmd",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // Same-origin POST twin of the panel's /api/seed, with the same raw body forwarding.
        app.MapPost("/api/seed", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            var reply = await plusHttp.PostAsync(
                $"http://127.0.0.1:{MelnozoServer.PanelPort}/api/seed",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        app.MapGet("/api/plus/options", async () =>
        {
            // Options are read straight from the panel. Errors throw.
            string s = await plusHttp.GetStringAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/options");
            return Results.Content(s, "application/json");
        });

        app.MapPost("/api/plus/options", async (HttpRequest req) =>
        {
            using var body = new StreamReader(req.Body);
            string request = await body.ReadToEndAsync();
            // The options body is reposted unchanged. The reply is always status 200 when the
            // panel answered.
            var reply = await plusHttp.PostAsync($"http://127.0.0.1:{MelnozoServer.PanelPort}/api/cwo/options",
                new StringContent(request, Encoding.UTF8, "application/json"));
            string text = await reply.Content.ReadAsStringAsync();
            return Results.Content(text, "application/json");
        });

        // The Razor component endpoints mapped next carry antiforgery metadata and need this
        // middleware in the pipeline for their form posts.
        app.UseAntiforgery();
        // App is the root component. Interactive server mode runs component logic on the server
        // over a live connection to each browser.
        app.MapRazorComponents<App>()
           .AddInteractiveServerRenderMode();

        // Starts listening and blocks until the host shuts down.
        await app.RunAsync();
    }
}
