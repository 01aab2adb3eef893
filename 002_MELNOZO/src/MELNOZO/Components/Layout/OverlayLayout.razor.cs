using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MELNOZO.Components.Layout;

public class OverlayLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Page content renders before both scripts.
        __builder.AddContent(0, Body);
        __builder.AddMarkupContent(1, "\n");
        __builder.OpenElement(2, "script");
        // Ticks changes on every render, so each render yields a new script address and the
        // browser refetches rather than using a cached copy.
        __builder.AddAttribute(3, "src", "/js/melnozo-player-command.js?v=" + global::System.DateTime.UtcNow.Ticks.ToString());
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\n");
        __builder.OpenElement(5, "script");
        __builder.AddAttribute(6, "src", "/js/melnozo-ws.js?v=" + global::System.DateTime.UtcNow.Ticks.ToString());
        __builder.CloseElement();
    }
}
