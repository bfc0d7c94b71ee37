using System.IO;
using System.Xml.Serialization;

namespace milaNo.UI.Tools
{
    /// <summary>
    /// Saves and loads settings objects as XML.
    /// </summary>
    public static class XMLIO
    {
        /// <summary>
        /// Creates the folder when it does not exist yet.
        /// </summary>
        public static void Save<T>(string path, T obj)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Calls Deserialized on a loaded ChangesNotifier, so it rebinds its events.
        /// </summary>
        public static T Load<T>(string path)
        {
            T result;
            using (var stream = File.OpenRead(path))
            {
                result = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            (result as ChangesNotifier)?.Deserialized();
            return result;
        }
    }
}
