/*
 * Connection metadata: a fresh random Id per instance, plus the assembly and class name of a
 * request handler type, resolved back by reflection.
 */
namespace Obvavio.Blazor.PeerJS.Models;

public class PeerJSMetadata
{
    public string Id { get; init; } = Guid.NewGuid().ToString();

    public string? AssemblyFullName { get; set; }
    public string? ClassFullName { get; set; }
    public string? Source { get; set; }

    public void SetDataHandlerType<T>() where T : Services.IPeerJsRequestHandler
    {
        AssemblyFullName = typeof(T).Assembly.FullName;
        ClassFullName = typeof(T).FullName;
    }

    /// <summary>
    /// Returns null when the class isn't found in the loaded assembly or doesn't implement
    /// IPeerJsRequestHandler.
    /// </summary>
    public Type? GetDataHandlerType()
    {
        // ReSharper disable once AssignNullToNotNullAttribute
        var asm = System.Reflection.Assembly.Load(AssemblyFullName!);
        var type = asm.GetType(ClassFullName!);
        return type != null && typeof(Services.IPeerJsRequestHandler).IsAssignableFrom(type) ? type : null;
    }
}
