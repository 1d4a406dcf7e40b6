using System.Configuration;

namespace MessageManager.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("100")]
        public int PosX
        {
            get { return (int)this["PosX"]; }
            set { this["PosX"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int PosY
        {
            get { return (int)this["PosY"]; }
            set { this["PosY"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("420")]
        public int SizeH
        {
            get { return (int)this["SizeH"]; }
            set { this["SizeH"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("600")]
        public int SizeW
        {
            get { return (int)this["SizeW"]; }
            set { this["SizeW"] = value; }
        }

        [ApplicationScopedSetting]
        public string ServerName
        {
            get { return (string)this["ServerName"]; }
        }

        [ApplicationScopedSetting]
        public string LoginName
        {
            get { return (string)this["LoginName"]; }
        }

        [ApplicationScopedSetting]
        public string LoginPassword
        {
            get { return (string)this["LoginPassword"]; }
        }
    }
}
