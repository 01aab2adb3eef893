namespace MELNOZO.Services;

/// <summary>The official launcher's theme, as saved in its settings.</summary>
public class ThemeService
{
    public string LanvonoTheme()
    {
        try
        {
            if (new LauncherSettingsService().Load().TryGetValue("theme", out string theme) && theme.Length > 0)
                return theme;
        }
        catch { }
        return "dark";
    }
}
