/*
 * Starts the application in one of three shapes: a shell window in demo mode when the first
 * argument is not "--panel", a hosted guest panel serving only Razor components, or a full local
 * web panel that also exposes JSON endpoints under /api/cwo. Configuration runs in a fixed order:
 * choose the shape, extract demo payloads, build the host with its bind address and singleton
 * services, add request-filtering middleware, add static files and antiforgery, then map
 * components and endpoints. Endpoints are thin wrappers that validate or default their input and
 * pass it to GameService, OptionsService or the news and theme services.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Web.WebView2.WinForms;
using IxnoRa;
using IxnoRa.Blazor;
using IxnoRa.Services;
using TELVIVO;
using WOLF.TELVIVO;

/// <summary>Cwoe entry: demo mode without --panel runs the shell window, otherwise
/// the local web panel and its /api/cwo endpoints are hosted.</summary>
public class Program
{
    private static void Main(string[] args)
    {
        // Only the first argument is checked, so "--panel" in any later position still runs the
        // shell window in demo mode.
        if (Cwoe.Demo && (args.Length == 0 || args[0] != "--panel"))
        {
            CwoeShell.Run();
            return;
        }
        // Extract embedded first-launch payloads BEFORE the web host starts.
        if (Cwoe.Demo && !HostedGuestClient025.Enabled)
        {
            // Payload extraction runs before the builder is created, so files are on disk before
            // the host starts.
            Cwoe.MaterializePayloads();
            Cwoe.ExtractGameLibrary();
        }
        // "--panel" is removed from every position before the host parses arguments, so the host's
        // configuration never receives it.
        var b = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [.. args.Where(static arg => arg != "--panel")],
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        // A caller-supplied "--urls value" or "--urls=value" takes precedence here; without one
        // the panel binds to localhost on Cwoe.PanelPort.
        if (!args.Any(static a =>
                a.StartsWith("--urls=", StringComparison.Ordinal) || a == "--urls"))
            b.WebHost.UseUrls($"http://localhost:{Cwoe.PanelPort}/");
        // The guest host always binds to the loopback panel port.
        if (HostedGuestClient025.Enabled)
            b.WebHost.UseUrls($"http://localhost:{Cwoe.PanelPort}/");
        // The guest client is scoped, so each scope gets its own instance, while the services
        // below are singletons shared by every request and by the Razor components.
        b.Services.AddRazorComponents().AddInteractiveServerComponents();
        b.Services.AddScoped<HostedGuestClient025>();
        // The ephemeral provider keeps data-protection keys only in memory, so protected payloads
        // such as antiforgery tokens stop validating after a restart.
        if (Cwoe.HttpQa || HostedGuestClient025.Enabled)
            b.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        b.Services.AddSingleton<AccountService>();
        b.Services.AddSingleton<GameService>();
        b.Services.AddSingleton<LoginService>();
        b.Services.AddSingleton<OptionsService>();
        b.Services.AddSingleton<MELNOZO.Services.LanvonoNewsService>();
        b.Services.AddSingleton<MELNOZO.Services.ThemeService>();
        var app = b.Build();
        // The AccountService passed here is resolved from the built container, so LoginService's
        // static reference is the same singleton that requests receive.
        LoginService.SetAccountService(app.Services.GetRequiredService<AccountService>());
        if (HostedGuestClient025.Enabled)
        {
            // Accept only direct loopback calls whose Origin header, if any, matches the host.
            app.Use(async (context, next) =>
            {
                var host = context.Request.Host;
                var localHost = host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    || (System.Net.IPAddress.TryParse(host.Host, out var hostIp) && System.Net.IPAddress.IsLoopback(hostIp));
                var origin = context.Request.Headers.Origin;
                if (!localHost || context.Connection.RemoteIpAddress is not { } remoteIp
                    || !System.Net.IPAddress.IsLoopback(remoteIp)
                    || (origin.Count > 0 && !string.Equals(origin.ToString(), "http://" + host.ToString(),
                        StringComparison.OrdinalIgnoreCase)))
                {
                    // The pipeline stops here without calling next, so the 403 has an empty body.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next();
            });
        }
        else
        {
            // Non-GET API calls whose Origin header, if any, must match the host.
            app.Use(async (context, next) =>
            {
                var origin = context.Request.Headers.Origin;
                if (!HttpMethods.IsGet(context.Request.Method)
                    && context.Request.Path.StartsWithSegments("/api")
                    && origin.Count > 0
                    && !string.Equals(origin.ToString(),
                        context.Request.Scheme + "://" + context.Request.Host.ToString(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next();
            });
        }
        // QA-only: restrict to loopback GETs of the panel itself, the diag probe and static assets.
        if (Cwoe.HttpQa)
            app.Use(async (context, next) =>
            {
                var p = context.Request.Path;
                var ip = context.Connection.RemoteIpAddress;
                // This middleware runs after the Origin check, so a request must pass both. "/"
                // and "/api/cwo/diag" must match exactly, while /css, /js, /fonts and /_framework
                // also allow any path beneath them.
                if (ip == null || !System.Net.IPAddress.IsLoopback(ip)
                    || !HttpMethods.IsGet(context.Request.Method)
                    || (p != "/" && p != "/api/cwo/diag"
                        && !p.StartsWithSegments("/css") && !p.StartsWithSegments("/js")
                        && !p.StartsWithSegments("/fonts") && !p.StartsWithSegments("/_framework")))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await next();
            });
        // Outside the Development environment, unhandled exceptions are re-executed against the
        // /error path.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/error");
            app.UseHsts();
        }
        // In demo mode static assets are served through Cwoe.WwwrootProvider built on the entry
        // assembly; otherwise they come from the disk folder set as WebRootPath.
        if (Cwoe.Demo)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Cwoe.WwwrootProvider(System.Reflection.Assembly.GetEntryAssembly())
            });
        else app.UseStaticFiles();
        // Antiforgery validation is added to the pipeline, but each API endpoint below calls
        // DisableAntiforgery to opt out of it.
        app.UseAntiforgery();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        // In guest mode the host starts before any API route is mapped, so /api/cwo endpoints do
        // not exist there.
        if (HostedGuestClient025.Enabled)
        {
            app.Run();
            return;
        }
        var api = app.MapGroup("/api/cwo");
        // Reports where static assets are found: the embedded count covers manifest resources
        // named with the "cwoe.wwwroot/" prefix, and sitecssLength is -1 when the embedded
        // site.css is absent. Outside demo mode only { demo: false } is returned.
        api.MapGet("/diag", (Func<GameService, IResult>)((GameService g) =>
        {
            if (!Cwoe.Demo) return Results.Json(new { demo = false });
            var asm = System.Reflection.Assembly.GetEntryAssembly();
            var siteCss = new Cwoe.WwwrootProvider(asm).GetFileInfo("/css/site.css");
            var disk = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            return Results.Json(new
            {
                demo = true,
                baseDir = AppContext.BaseDirectory,
                diskWwwroot = disk,
                diskWwwrootExists = Directory.Exists(disk),
                embeddedWwwrootCount = asm.GetManifestResourceNames()
                    .Count(n => n.StartsWith("cwoe.wwwroot/", StringComparison.Ordinal)),
                sitecssExists = siteCss.Exists,
                sitecssLength = siteCss.Exists ? siteCss.Length : -1
            });
        })).DisableAntiforgery();
        api.MapGet("/realms", (Func<GameService, IResult>)((GameService g) => Results.Json(g.Realms))).DisableAntiforgery();
        // Rejects a null body or a blank realm with 400, and sends "emu-local-test" to a separate
        // mode. Any other realm switches the relay in place, and the response reports mode
        // "steer".
        api.MapPost("/travel", (Func<GameService, TravelReq, IResult>)((GameService g, TravelReq req) =>
        {
            if (req == null || string.IsNullOrWhiteSpace(req.Realm))
                return Results.BadRequest(new { ok = false, error = "realm required" });
            if (req.Realm == "emu-local-test")
                return Results.BadRequest(new { ok = false, error = "use emu/custom mode for the emulator realm" });
            g.SwitchRelayRealm(req.Realm);
            return Results.Json(new { ok = true, realm = req.Realm, mode = "steer" });
        })).DisableAntiforgery();
        api.MapGet("/status", (Func<GameService, IResult>)((GameService g) =>
        {
            // A single snapshot supplies the revision, while the game list comes from a separate
            // OurGames call.
            var s = g.SocialNow();
            return Results.Json(new { ok = true, our = g.OurGames(), revision = s.Revision });
        })).DisableAntiforgery();
        api.MapGet("/chat-identity", (Func<GameService, IResult>)((GameService g) =>
        {
            // uid and the friend list come from the same snapshot, so they stay consistent with
            // each other; the name is read separately from ChatName.
            var s = g.SocialNow();
            return Results.Json(new
            {
                uid = s.Uid,
                name = g.ChatName,
                friends = s.Friends.Select(f => new
                {
                    uid = f.Uid,
                    name = f.Name,
                    realm = f.Realm,
                    state = f.State
                }).ToArray()
            });
        })).DisableAntiforgery();
        api.MapGet("/news", (Func<MELNOZO.Services.LanvonoNewsService, Task<IResult>>)(async (news) =>
        {
            return Results.Json(await news.GetNewsAsync(false));
        })).DisableAntiforgery();
        api.MapGet("/launcher-theme", (Func<MELNOZO.Services.ThemeService, IResult>)((t) => Results.Json(new { theme = t.LanvonoTheme() }))).DisableAntiforgery();
        api.MapGet("/chat-room", (Func<GameService, IResult>)((g) => Results.Json(g.ChatRoomNow()))).DisableAntiforgery();
        api.MapGet("/ov-restoring", () => Results.Json(new { restoring = MelnozoOvNotice.Restoring })).DisableAntiforgery();
        api.MapGet("/options", (Func<OptionsService, IResult>)((OptionsService o) =>
        {
            // Reload runs before Value is read, so each GET returns whatever Reload loads instead
            // of an earlier copy.
            o.Reload();
            var v = o.Value;
            return Results.Json(new
            {
                resolution = v.Resolution,
                maximized = v.Maximized,
                memoryLimitMb = v.MemoryLimitMb,
                windowed = v.Windowed,
                antiMenuMusic = v.AntiMenuMusic
            });
        })).DisableAntiforgery();
        // Performs a partial update: the current options are reloaded, only the fields present in
        // the body overwrite them, and then the merged result is saved. For example,
        // {"windowed":true} changes only Windowed. A null Resolution keeps the old value, but an
        // empty string replaces it.
        api.MapPost("/options", (Func<OptionsService, OptionsReq, IResult>)((OptionsService o, OptionsReq req) =>
        {
            if (req == null) return Results.BadRequest(new { ok = false, error = "body required" });
            o.Reload();
            var cur = o.Value;
            if (req.Resolution != null) cur.Resolution = req.Resolution;
            if (req.Maximized.HasValue) cur.Maximized = req.Maximized.Value;
            if (req.MemoryLimitMb.HasValue) cur.MemoryLimitMb = req.MemoryLimitMb.Value;
            if (req.Windowed.HasValue) cur.Windowed = req.Windowed.Value;
            if (req.AntiMenuMusic.HasValue) cur.AntiMenuMusic = req.AntiMenuMusic.Value;
            o.Save(cur);
            return Results.Json(new { ok = true });
        })).DisableAntiforgery();
        // GET passes a null URL, which is the same value the POST overlay endpoint sends when the
        // body or its Url is missing.
        api.MapGet("/overlay", (Func<GameService, IResult>)((GameService g) => Results.Json(g.OverlayShow(null))))
            .DisableAntiforgery();
        api.MapGet("/melnozo-cfg", (Func<GameService, IResult>)((g) => Results.Json(g.MelnozoCfgGet()))).DisableAntiforgery();
        // The body is passed to MelnozoCfgSet as raw JSON without binding to a typed model.
        api.MapPost("/melnozo-cfg", (Func<GameService, System.Text.Json.JsonElement, IResult>)((g, body) => Results.Json(g.MelnozoCfgSet(body)))).DisableAntiforgery();
        api.MapPost("/overlay", (Func<GameService, OverlayReq, IResult>)((g, req) => Results.Json(g.OverlayShow(req?.Url)))).DisableAntiforgery();
        // Localhost-only: sets the panel's daylight phase.
        api.MapPost("/daylight/{phase}", (Func<GameService, string, HttpContext, IResult>)((g, phase, ctx) =>
        {
            // A missing remote address counts as non-loopback and gets a 403 before the daylight
            // phase is set.
            if (ctx.Connection.RemoteIpAddress is not { } ip || !System.Net.IPAddress.IsLoopback(ip))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Json(g.SetDaylight(phase));
        })).DisableAntiforgery();
        // The refresh query parameter is optional; if it is absent, false is passed.
        api.MapGet("/warps", (Func<GameService, bool?, Task<IResult>>)(async (g, refresh) =>
        {
            return Results.Json(await g.WarpsList(refresh ?? false));
        })).DisableAntiforgery();
        // A missing body or name becomes an empty string before it reaches WarpAdd.
        api.MapPost("/warps/add", (Func<GameService, WarpReq, IResult>)((g, req) =>
            Results.Json(g.WarpAdd(req?.Name ?? "")))).DisableAntiforgery();
        api.MapPost("/seedcmd", (Func<GameService, SeedReq, IResult>)((g, req)
            => Results.Json(g.SeedCmdWrite(req?.Seed)))).DisableAntiforgery();
        // Localhost-only character rename.
        api.MapPost("/name", (Func<GameService, CharacterNameReq, HttpContext, Task<IResult>>)(async (g, req, ctx) =>
        {
            if (ctx.Connection.RemoteIpAddress is not { } ip || !System.Net.IPAddress.IsLoopback(ip))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The request's abort token is passed so that the rename can be cancelled if the
            // client disconnects.
            return Results.Json(await g.RenameCharacterAsync(req.Name, ctx.RequestAborted));
        })).DisableAntiforgery();
        api.MapGet("/seed", (Func<GameService, IResult>)((g) => Results.Json(g.SeedInfo()))).DisableAntiforgery();
        // Character commands for the joined CUSTOM session; loopback callers with X-CWO-Command: 1.
        Func<HttpContext, bool> commandCaller = ctx => ctx.Connection.RemoteIpAddress is { } ip
            && System.Net.IPAddress.IsLoopback(ip) && ctx.Request.Headers["X-CWO-Command"] == "1";
        // commandCaller requires a loopback address and an X-CWO-Command header whose whole value
        // is exactly "1"; an absent header or multiple values fail the comparison. A failing
        // caller gets a 403 and no command is sent.
        api.MapPost("/max", (Func<GameService, HttpContext, Task<IResult>>)(async (g, ctx) => !commandCaller(ctx) ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : Results.Json(await g.CharacterCommandAsync(new(Cwo.Local.CharacterCommand.Max), ctx.RequestAborted)))).DisableAntiforgery();
        // The int route constraint means a non-numeric page segment does not match this route.
        api.MapPost("/items/{page:int}", (Func<GameService, int, HttpContext, Task<IResult>>)(async (g, page, ctx) => !commandCaller(ctx) ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : Results.Json(await g.CharacterCommandAsync(new(Cwo.Local.CharacterCommand.Items, Page: page), ctx.RequestAborted)))).DisableAntiforgery();
        api.MapPost("/class/{cls:int}", (Func<GameService, uint, HttpContext, Task<IResult>>)(async (g, cls, ctx) => !commandCaller(ctx) ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : Results.Json(await g.CharacterCommandAsync(new(Cwo.Local.CharacterCommand.Class, Class: cls), ctx.RequestAborted)))).DisableAntiforgery();
        api.MapGet("/pos", (Func<GameService, IResult>)((g) => Results.Json(g.TpPos()))).DisableAntiforgery();
        // These two routes sit outside the /api/cwo group and call the same seed methods as
        // /api/cwo/seed and /api/cwo/seedcmd; outside guest mode, their POSTs still pass through
        // the /api Origin check.
        app.MapGet("/api/seed", (Func<GameService, IResult>)((g) => Results.Json(g.SeedInfo()))).DisableAntiforgery();
        app.MapPost("/api/seed", (Func<GameService, SeedReq, IResult>)((g, req) => Results.Json(g.SeedCmdWrite(req?.Seed)))).DisableAntiforgery();
        api.MapPost("/warps/del", (Func<GameService, WarpReq, IResult>)((g, req) => Results.Json(g.WarpDelete(req?.Name ?? "")))).DisableAntiforgery();
        // Uid and Name are both forwarded and may be null, so FriendRequest receives a null for
        // whichever one the caller left out.
        api.MapPost("/friend", (Func<GameService, FriendReq, Task<IResult>>)(async (g, req) =>
        {
            return Results.Json(await g.FriendRequest(req?.Uid, req?.Name));
        })).DisableAntiforgery();
        // Cross-realm origin bookmarks.
        api.MapGet("/origins", (Func<GameService, IResult>)((g) => Results.Json(g.OriginsList()))).DisableAntiforgery();
        // The value query parameter is optional and reaches OriginLookup as null when it is
        // omitted.
        api.MapGet("/origins/lookup", (Func<GameService, string?, IResult>)((g, value)
            => Results.Json(g.OriginLookup(value)))).DisableAntiforgery();
        api.MapPost("/origins/add", (Func<GameService, WarpReq, IResult>)((g, req)
            => Results.Json(g.OriginAdd(req?.Name ?? "")))).DisableAntiforgery();
        api.MapPost("/origins/del", (Func<GameService, WarpReq, IResult>)((g, req)
            => Results.Json(g.OriginDelete(req?.Name ?? "")))).DisableAntiforgery();
        // Teleport: the finder's state, and Set/Clear (MELNOZO's /api/plus/teleport forwards both).
        api.MapGet("/teleport", (Func<GameService, IResult>)((g) => Results.Json(g.TeleportState()))).DisableAntiforgery();
        // Coordinates and Addr are forwarded as nullable values. Freeze and Clear default to false
        // when the body or the field is missing.
        api.MapPost("/teleport", (Func<GameService, TeleportReq, IResult>)((g, req) => Results.Json(
            g.Teleport(req?.X, req?.Y, req?.Z, req?.Freeze ?? false, req?.Clear ?? false, req?.Addr)))).DisableAntiforgery();
        api.MapPost("/pin", (Func<GameService, PinReq, IResult>)((g, req) =>
        {
            // Only the first set flag is used, in the order Flash, Title, Service, Overwrite,
            // Restore, Progress, with a badge as the fallback. For example,
            // {"restore":true,"progress":true} calls PinOverwrite(false). Any non-null Title, even
            // an empty one, takes precedence over the flags that follow it.
            if (req == null) return Results.BadRequest(new { ok = false, error = "body required" });
            if (req.Flash) return Results.Json(g.PinFlash());
            if (req.Title != null) return Results.Json(g.SetGameTitle(req.Title));
            if (req.Service) return Results.Json(g.PinServiceBadge());
            if (req.Overwrite) return Results.Json(g.PinOverwrite(true));
            if (req.Restore) return Results.Json(g.PinOverwrite(false));
            if (req.Progress) return Results.Json(g.PinProgress(req.Done, req.Total));
            return Results.Json(g.PinBadge(req.Color, req.Inverted));
        })).DisableAntiforgery();
        api.MapPost("/launch", (Func<GameService, LaunchReq, IResult>)((g, req) =>
        {
            // LaunchLast returns null on success; any other string is returned as the 400 error
            // text.
            var error = g.LaunchLast(req?.Realm, req?.Server);
            return error != null
                ? Results.BadRequest(new { ok = false, error })
                : Results.Json(new { ok = true });
        })).DisableAntiforgery();
        // Explicit relaunch into the requested realm.
        api.MapPost("/travel-fallback", (Func<GameService, TravelReq, IResult>)((g, req) =>
        {
            // Uses the same validation as /travel, but relaunches into the realm instead of
            // switching the relay, and reports mode "relaunch".
            if (req == null || string.IsNullOrWhiteSpace(req.Realm))
                return Results.BadRequest(new { ok = false, error = "realm required" });
            if (req.Realm == "emu-local-test")
                return Results.BadRequest(new { ok = false, error = "use emu/custom mode for the emulator realm" });
            g.JoinRealmRelaunch(req.Realm);
            return Results.Json(new { ok = true, realm = req.Realm, mode = "relaunch" });
        })).DisableAntiforgery();
        // Run blocks until the host shuts down.
        app.Run();
    }
}
