// Stand-in for the H.Formatters part of the H.Pipes package (not served by the registry): only what NorriNo calls.
namespace H.Formatters;

public interface IFormatter
{
    byte[] Serialize(object? obj);
    T? Deserialize<T>(byte[]? bytes);
}
