/*
 * Renders the whole HTML page as the root component. The head holds fixed stylesheets, a versioned
 * stylesheet link from AssetVersion.Css(), a title picked by Cwoe.HostedUi, and a HeadOutlet. The
 * body holds one of two things. When HostedGuestClient025.Enabled is set, it holds the hosted
 * guest panel alone. Otherwise it holds a Router over this assembly, which shows matched pages and
 * a 404 inside MainLayout. The body ends with the framework script loaded with autostart off, then
 * PageScript, which starts the framework itself.
 */
using System;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using IxnoRa.Blazor;
using IxnoRa.Layout;
using IxnoRa.Services;

namespace IxnoRa;

public class App : ComponentBase
{
    /// <summary>
    /// Client script emitted after blazor.web.js. It starts the framework with 5 reconnect tries
    /// 1.5 s apart. Every 2 s it checks whether the reconnect modal shows failed or rejected; if so
    /// it reloads the page. It reloads at most once per 60 s, using a timestamp kept in
    /// sessionStorage, so a reload that fails again cannot loop. Ctrl+A inside an element with
    /// class lanvono-log selects only that element. Every 500 ms each log pane snaps to its bottom
    /// if it is within 24 px of it, or if its view bottom was within 48 px of the height recorded
    /// on the last tick.
    /// </summary>
    const string PageScript = "<script>\n        // Server restarts kill every live circuit: a tab left behind shows a\n        // frozen render forever. Reconnect a few times, then reload onto a\n        // fresh circuit automatically (max once a minute, no reload loops).\n        Blazor.start({\n            reconnectionOptions: { maxRetries: 5, retryIntervalMilliseconds: 1500 }\n        });\n        setInterval(function () {\n            try {\n                var failed = document.querySelector(\n                    '#components-reconnect-modal.components-reconnect-failed,' +\n                    '#components-reconnect-modal.components-reconnect-rejected');\n                if (!failed) return;\n                var now = Date.now();\n                var last = parseInt(sessionStorage.getItem('cwo-auto-reload') || '0', 10);\n                if (now - last < 60000) return;\n                sessionStorage.setItem('cwo-auto-reload', String(now));\n                location.reload();\n            } catch (e) { }\n        }, 2000);\n        // Ctrl+A inside a log pane selects only that pane's text (not the page).\n        document.addEventListener('keydown', function (e) {\n            try {\n                if (!e.ctrlKey || e.shiftKey || e.altKey || e.metaKey) return;\n                if ((e.key || '').toLowerCase() !== 'a') return;\n                var pane = e.target && e.target.closest ? e.target.closest('.lanvono-log') : null;\n                if (!pane) return;\n                e.preventDefault();\n                var sel = window.getSelection();\n                sel.removeAllRanges();\n                sel.selectAllChildren(pane);\n            } catch (err) { }\n        });\n        // Follow-mode: a log pane sticks to the latest lines while it is at the\n        // bottom (including staying glued when new lines arrive). Scrolled up\n        // = frozen view, never yanked. Tracks the previous height because a\n        // render that appends lines moves the bottom away from under you.\n        var __prevH = [];\n        function __prevHeight(pre) {\n            for (var i = 0; i < __prevH.length; i++)\n                if (__prevH[i][0] === pre) return __prevH[i][1];\n            return 0;\n        }\n        function __setPrevHeight(pre, h) {\n            for (var i = 0; i < __prevH.length; i++)\n                if (__prevH[i][0] === pre) { __prevH[i][1] = h; return; }\n            __prevH.push([pre, h]);\n        }\n        setInterval(function () {\n            try {\n                document.querySelectorAll('.lanvono-log').forEach(function (pre) {\n                    var h = pre.scrollHeight;\n                    var prev = __prevHeight(pre);\n                    var atBottom = h - pre.scrollTop - pre.clientHeight < 24;\n                    var wasBottom = prev > 0 && Math.abs(pre.scrollTop + pre.clientHeight - prev) < 48;\n                    if (atBottom || wasBottom) pre.scrollTop = pre.scrollHeight;\n                    __setPrevHeight(pre, pre.scrollHeight);\n                });\n            } catch (err) { }\n        }, 500);\n    </script>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals that grow with source position so the renderer can diff.
        // The guest-panel branch (16) and the router branch (17 to 32) use separate numbers, so
        // one slot never carries different content.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    \n    ");
        builder.OpenElement(5, "title");
        builder.AddContent(6, Cwoe.HostedUi ? "CubeWorld Omega (Emulator)" : "CWO+");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    <base href=\"/\">\n    <link rel=\"stylesheet\" href=\"css/bootstrap.min.css\">\n    ");
        builder.OpenElement(8, "link");
        builder.AddAttribute(9, "rel", "stylesheet");
        builder.AddAttribute(10, "href", AssetVersion.Css());
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    <link rel=\"stylesheet\" href=\"css/cwo-chat.css\">\n    ");
        builder.OpenComponent<HeadOutlet>(12);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "body");

        // When this is on, the Router is never rendered, so neither routed pages nor the 404 view
        // appear.
        if (HostedGuestClient025.Enabled)
        {
            builder.OpenComponent<HostedGuestPanel025>(16);
            builder.CloseComponent();
        }
        else
        {
            // Fragment for a matched route. RouteView renders the page in MainLayout unless the
            // page names its own layout. FocusOnNavigate moves focus to the first h1 after each
            // navigation.
            RenderFragment<RouteData> found = routeData => inner =>
            {
                inner.OpenComponent<RouteView>(20);
                inner.AddComponentParameter(21, "RouteData", routeData);
                inner.AddComponentParameter(22, "DefaultLayout", typeof(MainLayout));
                inner.CloseComponent();
                inner.AddMarkupContent(23, "\n            ");
                inner.OpenComponent<FocusOnNavigate>(24);
                inner.AddComponentParameter(25, "RouteData", routeData);
                inner.AddComponentParameter(26, "Selector", "h1");
                inner.CloseComponent();
            };

            // Used for unmatched URLs; LayoutView wraps the 404 text in MainLayout so it keeps the
            // normal page frame.
            RenderFragment notFound = inner =>
            {
                inner.OpenComponent<LayoutView>(28);
                inner.AddComponentParameter(29, "Layout", typeof(MainLayout));
                inner.AddAttribute(30, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(31, "<h1>404</h1>\n                ");
                    content.AddMarkupContent(32, "<p>Nothing here.</p>");
                }));
                inner.CloseComponent();
            };

            builder.OpenComponent<Router>(17);
            builder.AddComponentParameter(18, "AppAssembly", typeof(App).Assembly);
            builder.AddAttribute(19, "Found", found);
            builder.AddAttribute(27, "NotFound", notFound);
            builder.CloseComponent();
        }

        // autostart=false keeps blazor.web.js from starting on load. PageScript has to come after
        // it because it calls Blazor.start, which needs that global.
        builder.AddMarkupContent(33, "<script src=\"js/bootstrap.bundle.min.js\"></script>\n    <script src=\"_framework/blazor.web.js\" autostart=\"false\"></script>\n    ");
        // Follow-mode example: clientHeight 400, scrollTop 600, recorded height 1000. New lines
        // raise scrollHeight to 1200, so atBottom gives 1200-600-400 = 200, not under 24. But
        // 600+400-1000 = 0 is under 48, so the pane moves to the new bottom. A pane scrolled up to
        // scrollTop 100 fails both tests and stays put.
        builder.AddMarkupContent(34, PageScript);
        builder.CloseElement();
        builder.CloseElement();
    }
}
