using System.Text;
using H.Formatters;
using Newtonsoft.Json;

namespace DalriNixLauncher.NamedPipes
{
    /// <summary>
    /// Formatter delle named pipes: JSON (Newtonsoft) in UTF-8.
    /// </summary>
    public class CNewtonsoftCustomFormatter : IFormatter
    {
        public byte[] Serialize(object? obj)
            => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));

        public T? Deserialize<T>(byte[]? bytes)
            => bytes == null ? default : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
    }
}
