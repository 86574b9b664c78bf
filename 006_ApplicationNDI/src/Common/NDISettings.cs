using System;
using System.IO;
using System.Text.Json;
using Application.NDI.Common;
using Application.NDI.Common.Serialization.NDI;

namespace NDI.Common
{
    /// <summary>The machine's NDI configuration (the groups its access manager set), read anew at each access.</summary>
    public sealed class NDISettings : ISingletonService
    {
        public static string ConfigFilePath { get; } = Environment.GetEnvironmentVariable("AllUsersProfile") + "\\NDI\\ndi-config.v1.json";

        /// <summary>The "ndi" section of the file; an empty one when the file is missing or unreadable.</summary>
        public NDIRoot NDIRoot
        {
            get
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(ConfigFilePath));
                    return document.RootElement.GetProperty("ndi").Deserialize<NDIRoot>() ?? new NDIRoot();
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException || e is KeyNotFoundException)
                {
                    return new NDIRoot();
                }
            }
        }
    }
}
