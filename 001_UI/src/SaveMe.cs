/*
 * Writes any given object as JSON to ConfigPath, replacing the file, and does nothing when the
 * path is null or empty. A failure while writing is traced rather than thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;

public abstract class SaveMe
{
    /// <summary>
    /// This is left out of the JSON, so the path itself is never written to the file.
    /// </summary>
    [JsonIgnore]
    public string ConfigPath { get; set; }
    
    public void Save<T>(T t)
    {
        if(!string.IsNullOrEmpty(ConfigPath))
        {
            try
            {
                using (StreamWriter file = new StreamWriter(ConfigPath))
                {
                    using (JsonWriter writer = new JsonTextWriter(file))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(writer, t);
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message, "Saving Json configuration failed!");
            }
        }    
    }
}
