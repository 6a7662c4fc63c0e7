namespace Seldevel.Settings
{
    public delegate void DisplaySettingsChangedHandler(DisplaySettings settings);

    public delegate void GeneralSettingsChangedHandler(GeneralSettings settings);
}
