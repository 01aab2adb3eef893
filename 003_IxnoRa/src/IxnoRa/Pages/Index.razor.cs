/*
 * Stops the page's timer and detaches its two hotkey handlers from Game when the component is
 * disposed.
 */
using System;
using Microsoft.AspNetCore.Components;
using IxnoRa.Services;

namespace IxnoRa.Pages;

public partial class Index : IDisposable
{
/// <summary>
/// The null check covers a timer that was never created; unsubscribing stops Game calling this
/// disposed page.
/// </summary>
public void Dispose() { timer?.Dispose(); Game.HotRecPressed -= OnHotRec; Game.HotPlayPressed -= OnHotPlay; }
}
