using System.Configuration;

namespace Application.NDI.Router.Properties
{
    /// <summary>
    /// The router's settings, under the names MainWindow reads. The defaults fit the 8-column grids: a saved layout with
    /// fewer buttons than DefaultNum* is filled up to NumInputs/NumOutputs/NumPresets, and each row holds at most
    /// MaxNumRoutedOutputs buttons (two rows of the grid).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int DefaultNumSources => (int)this[nameof(DefaultNumSources)];

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int DefaultNumDestinations => (int)this[nameof(DefaultNumDestinations)];

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int DefaultNumPresets => (int)this[nameof(DefaultNumPresets)];

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int NumInputs => (int)this[nameof(NumInputs)];

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int NumOutputs => (int)this[nameof(NumOutputs)];

        [ApplicationScopedSetting, DefaultSettingValue("8")]
        public int NumPresets => (int)this[nameof(NumPresets)];

        [ApplicationScopedSetting, DefaultSettingValue("16")]
        public int MaxNumRoutedOutputs => (int)this[nameof(MaxNumRoutedOutputs)];
    }
}
