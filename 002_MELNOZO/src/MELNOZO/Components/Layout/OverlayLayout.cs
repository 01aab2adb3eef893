/*
 * Renders the page body followed by two script tags, each URL carrying the current UTC tick count
 * as a query value, so every render produces a different script URL.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MELNOZO.Components.Layout;

public class OverlayLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 6 are fixed literals that the renderer uses for diffing, so
        // keep them unique and increasing when adding content.
        builder.AddContent(0, Body);
        builder.AddMarkupContent(1, "\n");
        builder.OpenElement(2, "script");
        builder.AddAttribute(3, "src", "/js/melnozo-player-command.js?v=" + global::System.DateTime.UtcNow.Ticks.ToString());
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "script");
        builder.AddAttribute(6, "src", "/js/melnozo-ws.js?v=" + global::System.DateTime.UtcNow.Ticks.ToString());
        builder.CloseElement();
    }
}
