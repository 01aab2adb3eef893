/*
 * Checks the game library at CwoPaths.BetaDir with HostedStockInstall025.Verify when the component
 * starts, on a thread-pool thread. Until a result arrives it shows a checking notice. Then it
 * shows the result message, with a retry button if the check failed. It embeds HostedGuestPanel025
 * below only when the result is Ok.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxnoRa.Blazor;

namespace IxnoRa;

[StockCheckedGuest025.InteractiveServerRenderMode]
public class StockCheckedGuest025 : ComponentBase
{
    HostedStockInstall025.Result? result;

    /// <summary>
    /// The first render happens before this await finishes, while result is still null, so the
    /// checking notice shows.
    /// </summary>
    protected override Task OnInitializedAsync() => CheckAsync();

    async Task CheckAsync()
    {
        // On a retry this puts the view back into the checking state before the new check runs.
        result = null;
        // The read runs outside render.
        result = await Task.Run(() => HostedStockInstall025.Verify(CwoPaths.BetaDir));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "container py-3");
        builder.AddAttribute(2, "aria-live", "polite");
        builder.AddMarkupContent(3, "<h1>CWOE update · Cube World Omega 0.2.5</h1>\n    ");
        builder.AddMarkupContent(4, "<p>This update uses your installed game. It does not install or repair game files.</p>");

        if (result is null)
        {
            builder.AddMarkupContent(5, "<p>Checking the selected stock library…</p>");
        }
        else
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "role", result.Ok ? "status" : "alert");
            builder.AddContent(8, result.Message);
            builder.CloseElement();

            if (!result.Ok)
            {
                builder.AddMarkupContent(9, "<p>Start with <code>--game-library \"path to beta\"</code>, or set <code>CWO_BETA_DIR</code> to the folder containing <code>installed.json</code>.</p>\n            ");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "btn btn-secondary");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
                builder.AddContent(13, "Check installation again");
                builder.CloseElement();
            }
        }

        builder.CloseElement();

        // A null result counts as false, so the guest panel appears only after a successful check,
        // placed outside the section.
        if (result?.Ok ?? false)
        {
            builder.OpenComponent<HostedGuestPanel025>(14);
            builder.CloseComponent();
        }
    }

    sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
