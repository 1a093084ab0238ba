// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Helpers): JSON files of the plug-in's config folder.
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Plugin.Sdk.Helpers
{
    public static class JsonFileHelper
    {
        // lists and objects a class fills by default are replaced by the file's, not appended to
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static bool TryRead<T>(string path, out T value)
        {
            value = default;
            if (!File.Exists(path))
            {
                return false;
            }

            value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8), ReadSettings);
            return value != null;
        }

        public static void Write<T>(string path, T value)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);

            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented), Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }
    }
}
