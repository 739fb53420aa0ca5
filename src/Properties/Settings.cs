using System.Configuration;

namespace desktop.Properties;

/// <summary>The user's saved sign-in, kept between runs.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SavedEmail
    {
        get => (string)this[nameof(SavedEmail)];
        set => this[nameof(SavedEmail)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SavedPassword
    {
        get => (string)this[nameof(SavedPassword)];
        set => this[nameof(SavedPassword)] = value;
    }
}
