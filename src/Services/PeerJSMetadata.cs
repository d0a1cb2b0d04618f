/*
 * Records a handler type as assembly and type name strings, so it can travel with a connection,
 * and later resolves those strings back to a Type.
 */
using System.Reflection;

namespace Obvavio.Blazor.PeerJS.Services;

public class PeerJSMetadata
{
    public void SetDataHandlerType<T>()
        where T : IPeerJsRequestHandler
    {
        AssemblyFullName = typeof(T).Assembly.FullName;
        ClassFullName = typeof(T).FullName;
    }

    public Type GetDataHandlerType()
    {
        // Both names must already be set, for example by SetDataHandlerType, and a type missing
        // from the loaded assembly throws here.
        var type = Assembly.Load(AssemblyFullName!).GetType(ClassFullName!)
            ?? throw new InvalidOperationException($"Type '{ClassFullName}' not found.");
        if (!typeof(IPeerJsRequestHandler).IsAssignableFrom(type))
        {
            throw new InvalidOperationException(
                $"Type '{ClassFullName}' does not implement {nameof(IPeerJsRequestHandler)}."
            );
        }
        return type;
    }

    public string? AssemblyFullName { get; set; }
    public string? ClassFullName { get; set; }

    public string? Source { get; set; }

    public string Id { get; } = Guid.NewGuid().ToString();
}
