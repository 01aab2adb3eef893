namespace IxnoRa;

/// <summary>Imported with <c>using static</c> by _Imports.razor(.cs); the page's own helpers are
/// members of Index.</summary>
public static class Local
{
}
