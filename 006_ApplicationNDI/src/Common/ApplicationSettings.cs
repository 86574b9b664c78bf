using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Application.NDI.Common.Attributes;

namespace Application.NDI.Common
{
    /// <summary>
    /// Settings kept as one JSON file in SettingsFolder. A class marked [WriteOnlySettings] is a config file for a helper
    /// program: it is written before the program starts and never read back. Any other is loaded when the program first
    /// asks for it and saved when it is disposed, as the program ends.
    /// </summary>
    public abstract class ApplicationSettings : ReactiveObject
    {
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        };

        /// <summary>The folder of every settings file (by default in the user's local application data).</summary>
        public static string SettingsFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(ApplicationSettings).Assembly.GetName().Name);

        public abstract string GetSettingsFileName();

        public string GetSettingsFilePath() => Path.Combine(SettingsFolder, GetSettingsFileName());

        public void Save()
        {
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(GetSettingsFilePath(), JsonSerializer.Serialize(this, GetType(), s_jsonOptions));
        }

        /// <summary>The settings of that type as last saved; new ones when there is no file or it is write-only or unreadable.</summary>
        public static ApplicationSettings Load(Type type)
        {
            var settings = (ApplicationSettings)Activator.CreateInstance(type);
            var path = settings.GetSettingsFilePath();
            if (IsWriteOnly(type) || !File.Exists(path))
            {
                return settings;
            }
            try
            {
                return (ApplicationSettings)JsonSerializer.Deserialize(File.ReadAllText(path), type, s_jsonOptions) ?? settings;
            }
            catch (JsonException)
            {
                return settings;
            }
        }

        public override void Dispose()
        {
            if (!IsWriteOnly(GetType()))
            {
                Save();
            }
            base.Dispose();
        }

        private static bool IsWriteOnly(Type type) => type.IsDefined(typeof(WriteOnlySettingsAttribute));
    }
}
