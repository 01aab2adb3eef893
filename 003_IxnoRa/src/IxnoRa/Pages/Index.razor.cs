using System;
using Microsoft.AspNetCore.Components;
using IxnoRa.Services;

namespace IxnoRa.Pages;

public partial class Index : IDisposable
{
    private readonly System.Timers.Timer? _statusTick;

/// <summary>
/// Timer may be null, so disposing it then is a no-op.
/// </summary>
public void Dispose() => _statusTick?.Dispose();
}
