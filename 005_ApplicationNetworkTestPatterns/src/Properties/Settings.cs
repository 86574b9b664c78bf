using System.Configuration;

namespace Application_Network_TestPatterns.Properties
{
    /// <summary>
    /// The user's settings (user.config), under the names MainWindow reads and writes. The defaults fit the
    /// window's minimum size (400 x 300) and the combo tables: Volume 3 is "0 dB", OutputVideoFormat 4 is
    /// 29.97 fps, the rate CreateMessage falls back to.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastSelectedPattern { get => (string)this[nameof(LastSelectedPattern)]; set => this[nameof(LastSelectedPattern)] = value; }

        [UserScopedSetting, DefaultSettingValue("4")]
        public int OutputVideoFormat { get => (int)this[nameof(OutputVideoFormat)]; set => this[nameof(OutputVideoFormat)] = value; }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int Volume { get => (int)this[nameof(Volume)]; set => this[nameof(Volume)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastImportDir { get => (string)this[nameof(LastImportDir)]; set => this[nameof(LastImportDir)] = value; }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int WindowLeft { get => (int)this[nameof(WindowLeft)]; set => this[nameof(WindowLeft)] = value; }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int WindowTop { get => (int)this[nameof(WindowTop)]; set => this[nameof(WindowTop)] = value; }

        [UserScopedSetting, DefaultSettingValue("800")]
        public int WindowWidth { get => (int)this[nameof(WindowWidth)]; set => this[nameof(WindowWidth)] = value; }

        [UserScopedSetting, DefaultSettingValue("600")]
        public int WindowHeight { get => (int)this[nameof(WindowHeight)]; set => this[nameof(WindowHeight)] = value; }
    }
}
