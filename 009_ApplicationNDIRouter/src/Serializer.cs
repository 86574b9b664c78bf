using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace Application.NDI.Router
{
    /// <summary>
    /// Writes and reads the layout files as JSON. References are kept, so after a load an output's input is the same object
    /// as the input button's, as before the save.
    /// </summary>
    public static class Serializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        /// <summary>Writes the object to the file, creating its folder; a failure is only traced.</summary>
        public static void Serialize<T>(T obj, string filePath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
                File.WriteAllText(filePath, JsonConvert.SerializeObject(obj, Formatting.Indented, Settings));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "Saving the router layout failed!");
            }
        }

        /// <summary>The object read from the file; null when the file is missing or does not hold one.</summary>
        public static T Deserialize<T>(string filePath) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath), Settings);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "Loading the router layout failed!");
                return null;
            }
        }
    }
}
