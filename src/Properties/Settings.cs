/*
 * Holds the plug-in's user-scoped settings: two server bases and a token. ApplicationSettingsBase
 * stores each value under a key equal to the property's name.
 */
using System.Configuration;

namespace Resto.Front.Api.MiviTor.Properties
{
  /// <summary>
  /// The plug-in's user settings. Both server addresses must end with a slash.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    /// <summary>
    /// One shared instance for the whole plug-in. Synchronized makes its reads and writes take a
    /// lock, so several threads can use it.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("http://localhost:8087/")]
    public string server { get { return (string)this["server"]; } set { this["server"] = value; } }

    [UserScopedSetting, DefaultSettingValue("http://localhost:8087/")]
    public string server_v2 { get { return (string)this["server_v2"]; } set { this["server_v2"] = value; } }

    [UserScopedSetting, DefaultSettingValue("")]
    public string token { get { return (string)this["token"]; } set { this["token"] = value; } }
  }
}
