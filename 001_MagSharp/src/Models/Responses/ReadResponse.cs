/*
 * Holds string key/value pairs and reads them back as text or converted to an IConvertible type. A
 * missing key or an unconvertible value gives a fallback instead of an exception.
 */
namespace MagSharp.Models.Responses;

public record ReadResponse
{
    public ReadResponse()
    {
        ReadData = new Dictionary<string, string>();
    }

    public Dictionary<string, string> ReadData { get; init; }

    public string Get(string key)
    {
        return ReadData.TryGetValue(key, out var value) ? value : string.Empty;
    }

    public T Get<T>(string key)
        where T : IConvertible
    {
        // A missing key gives default(T), which is null for string, while Get(string) gives an
        // empty string.
        return ReadData.TryGetValue(key, out var value) ? ParseOrDefault<T>(value) : default(T);
    }

    public static T ParseOrDefault<T>(string param)
        where T : IConvertible
    {
        if (string.IsNullOrWhiteSpace(param))
        {
            return default(T);
        }

        try
        {
            // Convert.ChangeType uses the current culture; "42" as int gives 42, and "abc" gives 0
            // through the FormatException branch. Only these two exception types are caught, so an
            // OverflowException propagates.
            return (T)Convert.ChangeType(param, typeof(T));
        }
        catch (InvalidCastException)
        {
            return default(T);
        }
        catch (FormatException)
        {
            return default(T);
        }
    }
}
