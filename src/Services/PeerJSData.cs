/*
 * Envelope for values sent over a data connection: the payload as a JSON string plus the assembly
 * and full name of its runtime type, so the receiver can check the type before deserializing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvavio.Blazor.PeerJS.Services;

public class PeerJSData
{
    public PeerJSData()
    {
    }

    /// <summary>
    /// For null the envelope stays empty; for example 42 gives Data "42" and TypeFullName
    /// "System.Int32".
    /// </summary>
    public PeerJSData(object? data)
    {
        if (data == null) return;
        Type = data.GetType();
        Data = JsonSerializer.Serialize(data);
    }

    public string? Data { get; set; }
    public string? TypeAssembly { get; set; }
    public string? TypeFullName { get; set; }

    /// <summary>
    /// Names the request that a reply answers; the receiver sends it back with its reply.
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// Not serialized itself; resolved lazily from TypeAssembly and TypeFullName among the
    /// currently loaded assemblies, then cached, and throws ArgumentException when no match is
    /// found.
    /// </summary>
    [JsonIgnore]
    public Type Type
    {
        get => _type ??= AppDomain.CurrentDomain.GetAssemblies()
                             .FirstOrDefault(a => a.FullName == TypeAssembly)?
                             .GetType(TypeFullName ?? "") ??
                         throw new ArgumentException(nameof(Type));
        set
        {
            _type = value;
            TypeAssembly = value.Assembly.FullName;
            TypeFullName = value.FullName;
        }
    }

    public static PeerJSData? Deserialize(string data) => JsonSerializer.Deserialize<PeerJSData>(data);

    public string Serialize() => JsonSerializer.Serialize(this);

    public void SetDataHandlerType<T>() => SetDataHandlerType(typeof(T));

    public void SetDataHandlerType(Type t) => Type = t;

    private Type? _type;

    /// <summary>
    /// Compares names only, so no assembly loading is needed.
    /// </summary>
    public bool JSRefIs<TResponse>() =>
        typeof(TResponse).Assembly.FullName == TypeAssembly && typeof(TResponse).FullName == TypeFullName;

    public TResponse? JSRefAs<TResponse>() => JsonSerializer.Deserialize<TResponse>(Data!);
}
