using System.Configuration;

namespace Application_Network_WebCamHelp.Properties
{
    /// <summary>
    /// The launcher's user settings (user.config). NeedToRestoreSettings starts true in each new version's file, so
    /// WebcamHelpControl upgrades the previous version's values once. A width and height of 0 mean "not sized yet".
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool NeedToRestoreSettings { get => (bool)this[nameof(NeedToRestoreSettings)]; set => this[nameof(NeedToRestoreSettings)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RegistrationData { get => (string)this[nameof(RegistrationData)]; set => this[nameof(RegistrationData)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BridgeAutoRun { get => (bool)this[nameof(BridgeAutoRun)]; set => this[nameof(BridgeAutoRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ScreenCaptureAutoRun { get => (bool)this[nameof(ScreenCaptureAutoRun)]; set => this[nameof(ScreenCaptureAutoRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool WebcamAutoRun { get => (bool)this[nameof(WebcamAutoRun)]; set => this[nameof(WebcamAutoRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StudioMonitorAutoRun { get => (bool)this[nameof(StudioMonitorAutoRun)]; set => this[nameof(StudioMonitorAutoRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RouterAutoRun { get => (bool)this[nameof(RouterAutoRun)]; set => this[nameof(RouterAutoRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double MainWindowHeight { get => (double)this[nameof(MainWindowHeight)]; set => this[nameof(MainWindowHeight)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double MainWindowWidth { get => (double)this[nameof(MainWindowWidth)]; set => this[nameof(MainWindowWidth)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ScreenCaptureToggle { get => (bool)this[nameof(ScreenCaptureToggle)]; set => this[nameof(ScreenCaptureToggle)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool FirstLaunch { get => (bool)this[nameof(FirstLaunch)]; set => this[nameof(FirstLaunch)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RestoreLocationName { get => (string)this[nameof(RestoreLocationName)]; set => this[nameof(RestoreLocationName)] = value; }
    }
}
