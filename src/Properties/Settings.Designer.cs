// The application settings that MainForm reads, with their defaults.

using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;

namespace TinyTaskbar.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("160")]
        public int ButtonMaxWidth
        {
            get { return (int)this["ButtonMaxWidth"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("4")]
        public int ButtonSpacing
        {
            get { return (int)this["ButtonSpacing"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("16, 16")]
        public Size ButtonIconSize
        {
            get { return (Size)this["ButtonIconSize"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("30")]
        public int TaskbarHeight
        {
            get { return (int)this["TaskbarHeight"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Gainsboro")]
        public Color BackNormal
        {
            get { return (Color)this["BackNormal"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("DarkGray")]
        public Color BackDark
        {
            get { return (Color)this["BackDark"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Exit TinyTaskbar")]
        public string ContextMenuExitText
        {
            get { return (string)this["ContextMenuExitText"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("SELECT * FROM Win32_ProcessStartTrace")]
        public string ProcessStartQuery
        {
            get { return (string)this["ProcessStartQuery"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("SELECT * FROM Win32_ProcessStopTrace")]
        public string ProcessStopQuery
        {
            get { return (string)this["ProcessStopQuery"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("ShellExperienceHost")]
        public string StringShellExperienceHost
        {
            get { return (string)this["StringShellExperienceHost"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("ApplicationFrameHost")]
        public string StringApplicationFrameHost
        {
            get { return (string)this["StringApplicationFrameHost"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("SystemSettings")]
        public string StringSystemSettings
        {
            get { return (string)this["StringSystemSettings"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Settings")]
        public string StringSettings
        {
            get { return (string)this["StringSettings"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Einstellungen")]
        public string StringSettingsDE
        {
            get { return (string)this["StringSettingsDE"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue(@"<?xml version=""1.0"" encoding=""utf-16""?><ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><string>CabinetWClass</string></ArrayOfString>")]
        public StringCollection TaskbarWindowClasses
        {
            get { return (StringCollection)this["TaskbarWindowClasses"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("Shell_TrayWnd")]
        public string WindowClassShell_TrayWnd
        {
            get { return (string)this["WindowClassShell_TrayWnd"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("TrayNotifyWnd")]
        public string WindowClassTrayNotifyWnd
        {
            get { return (string)this["WindowClassTrayNotifyWnd"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("200")]
        public int SystrayIntervalFast
        {
            get { return (int)this["SystrayIntervalFast"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("2000")]
        public int SystrayIntervalSlow
        {
            get { return (int)this["SystrayIntervalSlow"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("16, 16")]
        public Size SystrayIconSize
        {
            get { return (Size)this["SystrayIconSize"]; }
        }
    }
}
