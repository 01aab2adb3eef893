/*
 * Interactive server panel that joins or refreshes a guest session through the injected
 * HostedGuestClient025 and shows the GuestRealmView025 it returns. Both buttons lead to ReadView.
 * ReadView uses the busy flag to ignore a call while another runs, clears the old view and error,
 * and awaits the client with the component's cancellation token. It turns a set of network and
 * data errors into a fixed message. Rendering reads view, error and busy, and disables the
 * controls while a request runs. Dispose cancels that token so a pending request is told to stop
 * when the panel goes away.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cwo.HostedGuests;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxnoRa.Services;

namespace IxnoRa;

[HostedGuestPanel025.InteractiveServerRenderMode]
public class HostedGuestPanel025 : ComponentBase, IDisposable
{
    /// <summary>
    /// Null before the first successful read and during every read. So the result section, refresh
    /// button included, disappears while loading and stays hidden after a failure.
    /// </summary>
    GuestRealmView025? view;
    string? error;
    bool busy;
    /// <summary>
    /// One source for the panel's whole lifetime, shared by every request; only Dispose cancels it.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The default matches the first option's value; only Join passes it to the client.
    /// </summary>
    string worldType = "normal";

    [Inject]
    HostedGuestClient025 Client { get; set; } = default!;

    Task Join() => ReadView(true);

    Task Refresh() => ReadView(false);

    async Task ReadView(bool join)
    {
        // A second call made while one is in flight returns at once, so each panel has at most one
        // client request outstanding.
        if (busy) return;
        busy = true;
        error = null;
        view = null;
        try
        {
            view = join
                ? await Client.JoinAsync(stop.Token, worldType)
                : await Client.RefreshAsync(stop.Token);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                                   or System.IO.InvalidDataException
                                   or System.Text.Json.JsonException)
        {
            // Only the four listed exception types become this message. Any other exception leaves
            // the handler, though the finally block still clears busy.
            error = "The hosted guest realm did not admit this session. Check that the matching CWOE guest service is available, then try again.";
        }
        finally
        {
            busy = false;
        }
    }

    public void Dispose()
    {
        // Cancel has to come before Dispose, because cancelling a disposed source throws
        // ObjectDisposedException.
        stop.Cancel();
        stop.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "container py-4");
        builder.AddMarkupContent(2, "<h1>CWOE hosted guest</h1>\n    ");
        builder.AddMarkupContent(3, "<p>Join the managed CUSTOM realm as a temporary guest. No official account is used.</p>\n    ");

        builder.OpenElement(4, "label");
        builder.AddContent(5, "World type ");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "disabled", busy);
        builder.AddAttribute(8, "value", BindConverter.FormatValue(worldType));
        // The binder writes the chosen option into worldType on change. SetUpdatesAttributeName
        // marks value as the attribute the binding updates, so the renderer keeps it in step with
        // the browser.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => worldType = value, worldType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "normal");
        builder.AddContent(12, "Normal");
        builder.CloseElement();
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "exhibit");
        builder.AddContent(15, "Creature exhibit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-primary");
        builder.AddAttribute(19, "disabled", busy);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Join));
        // Because ReadView clears view, the label reads Connecting… during a read. After a failure
        // it reads Join guest realm, and once a view is held it reads Rejoin guest realm.
        builder.AddContent(21, busy ? "Connecting…" : view is null ? "Join guest realm" : "Rejoin guest realm");
        builder.CloseElement();

        if (view is not null)
        {
            builder.OpenElement(22, "section");
            builder.AddAttribute(23, "aria-live", "polite");
            builder.AddAttribute(24, "class", "mt-3");

            builder.OpenElement(25, "h2");
            builder.AddContent(26, view.Site);
            builder.CloseElement();

            builder.AddMarkupContent(27, "\n            ");
            builder.OpenElement(28, "p");
            builder.AddContent(29, view.Guest);
            builder.AddContent(30, " joined ");
            builder.AddContent(31, view.Realm);
            builder.AddMarkupContent(32, " · ");
            builder.AddContent(33, view.WorldType);
            builder.AddMarkupContent(34, " · seed ");
            builder.AddContent(35, view.Seed);
            builder.AddMarkupContent(36, " · ");
            builder.AddContent(37, view.X);
            builder.AddContent(38, ", ");
            builder.AddContent(39, view.Y);
            builder.CloseElement();

            builder.AddMarkupContent(40, "\n            ");
            builder.OpenElement(41, "p");
            builder.AddContent(42, "Nearby inhabitants: ");
            builder.AddContent(43, string.Join(", ", view.Nearby));
            builder.CloseElement();

            builder.AddMarkupContent(44, "\n            ");
            builder.OpenElement(45, "p");
            builder.AddContent(46, "Other players in this world: ");
            var others = view.OtherPlayers;
            // A null or empty list shows None; ["a", "b"] shows a, b.
            builder.AddContent(47, others is { Length: > 0 } ? string.Join(", ", others) : "None");
            builder.CloseElement();

            builder.AddMarkupContent(48, "\n            ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-secondary");
            builder.AddAttribute(51, "disabled", busy);
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddContent(53, "Refresh players");
            builder.CloseElement();

            builder.CloseElement();
        }

        // Set only in ReadView's catch block, and cleared when the next read starts.
        if (error is not null)
        {
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "role", "alert");
            builder.AddContent(56, error);
            builder.CloseElement();
        }

        builder.AddMarkupContent(57, "<p class=\"mt-3\">This is a managed realm arrival, not a launch of the stock game. Guest sessions do not open existing character saves. Native Play requires a supported independent-server sign-in integration.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Gives the component interactive server rendering, as a render mode directive would, so its
    /// button and select events run on the server circuit.
    /// </summary>
    sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
