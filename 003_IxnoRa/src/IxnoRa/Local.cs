namespace IxnoRa;

/// <summary>Imported by the Razor files with <c>using static</c> (_Imports.razor.cs); the page
/// takes nothing from it that is not its own member.</summary>
public static class Local
{
}
