/*
 * Loads and saves settings objects as indented JSON, returning a fresh default object when the
 * file is absent or deserializes to null.
 */
using System.Text.Json;

namespace BelreTo
{
    /// <summary>配置文件读写：文件缺失或为空时返回新对象，不抛异常。</summary>
    public static class JsonFile
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        public static T Load<T>(string path) where T : new()
        {
            if (!File.Exists(path)) return new T();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }

        public static void Save<T>(string path, T value)
        {
            // Creates the parent folder first, so saving into a new configuration folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
        }
    }
}
