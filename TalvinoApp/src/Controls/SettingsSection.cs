/*
 * Lists the settings sections that can be selected: security and templates.
 */
namespace Talvino.App.Controls;

public enum SettingsSection
{
    Security,
    Templates
}
