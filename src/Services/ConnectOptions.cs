/*
 * Connection settings: a reliability flag, optional metadata and a serialization name.
 */
namespace Obvavio.Blazor.PeerJS.Services;

public class ConnectOptions
{
    public bool Reliable { get; set; }
    public PeerJSMetadata? Metadata { get; set; }
    public string? Serialization { get; set; }
}
