/*
 * Options passed to Peer.Connect when opening a data connection.
 */
namespace Obvavio.Blazor.PeerJS.Models;

public class ConnectOptions
{
    public bool Reliable { get; set; }
    public PeerJSMetadata Metadata { get; set; } = null!;
    public string? Serialization { get; set; }
}
