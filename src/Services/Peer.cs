/*
 * Wraps a JavaScript peer built by the helper module and hands incoming and outgoing connections
 * to .NET as DataConnection objects. BuildPeer either imports the module itself or takes one from
 * the caller. Initialize must then be called so that the open and connection events reach
 * ExecOnOpen and ExecOnConnection. Each connection, whether incoming or made by Connect, shares
 * this peer's module.
 */
using System.Reflection;
using Obvavio.Blazor.PeerJS.Models;
using Microsoft.JSInterop;

namespace Obvavio.Blazor.PeerJS.Services;

public sealed class Peer : IAsyncDisposable
{
    private readonly IJSObjectReference _module;
    private readonly IJSInProcessObjectReference _synchronousModule;

    private readonly IJSObjectReference _peer;
    private readonly IJSInProcessObjectReference _synchronousPeer;

    /// <summary>
    /// Created in Initialize, so it stays null and is skipped on dispose when Initialize never ran.
    /// </summary>
    private DotNetObjectReference<Peer>? _netObjectRef;

    // Only a module that this class imported itself is disposed with the peer; a module handed in
    // stays with its owner, who may build further peers from it.
    private bool _ownsModule;

    public string Id { get; private set; } = null!;

    private Peer(IJSObjectReference peer, IJSObjectReference module)
    {
        _peer = peer;
        _synchronousPeer = (IJSInProcessObjectReference)peer;
        _module = module;
        _synchronousModule = (IJSInProcessObjectReference)module;
    }

    public async ValueTask DisposeAsync()
    {
        // Ends the JavaScript peer, then disposes the peer before the module, because the peer is
        // created from the module.
        _synchronousPeer.InvokeVoid("destroy");
        await _peer.DisposeAsync();
        _netObjectRef?.Dispose();
        if (_ownsModule)
        {
            await _module.DisposeAsync();
        }
    }

    #region Events

    public event Action<string>? OnOpen;
    public event Action<DataConnection>? OnConnection;

    #endregion

    /// <summary>
    /// The new GUID in the query string makes each import URL unique, so the browser fetches the
    /// script again instead of reusing a cached copy; the path is built from this assembly's name
    /// under _content.
    /// </summary>
    public static async Task<Peer> BuildPeer(IJSRuntime jsRuntime)
    {
        var module = await jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/" + typeof(Peer).Assembly.GetName().Name + "/peerjs-helper.js?cacheVersion="
            + Guid.NewGuid());
        var peer = BuildPeer(module);
        peer._ownsModule = true;
        return peer;
    }

    /// <summary>
    /// Uses the module through a synchronous cast, so it must be an in-process reference; the
    /// caller keeps ownership of the module.
    /// </summary>
    public static Peer BuildPeer(IJSObjectReference module)
    {
        var synchronousModule = (IJSInProcessObjectReference)module;
        var peer = synchronousModule.Invoke<IJSObjectReference>("buildPeer");
        return new Peer(peer, module);
    }

    public static Peer BuildPeer(IJSObjectReference module, string peerId, string peerUrl)
    {
        var synchronousModule = (IJSInProcessObjectReference)module;
        var peer = synchronousModule.Invoke<IJSObjectReference>("buildPeerCustomHost", peerId, peerUrl);
        return new Peer(peer, module);
    }

    public void Initialize()
    {
        _netObjectRef = DotNetObjectReference.Create(this);
        _synchronousModule.InvokeVoid("RegisterEvent", _peer, "open", _netObjectRef, nameof(ExecOnOpen), 1);
        _synchronousModule.InvokeVoid("RegisterEventWithRefParam", _peer, "connection", _netObjectRef, nameof(ExecOnConnection));
    }

    /// <summary>
    /// Id is stored before the handlers run, so OnOpen subscribers can already read it.
    /// </summary>
    [JSInvokable]
    public void ExecOnOpen(string id)
    {
        Id = id;
        OnOpen?.Invoke(id);
    }

    [JSInvokable]
    public void ExecOnConnection(IJSObjectReference conn)
    {
        var dataConnection = new DataConnection(conn, _module);
        dataConnection.Initialize();
        OnConnection?.Invoke(dataConnection);
    }

    /// <summary>
    /// onOpen is subscribed before Initialize registers the callbacks, so it is in place before the
    /// open event can be delivered; metadata, serialization and reliability are passed as an
    /// anonymous object.
    /// </summary>
    public DataConnection Connect(string peerId, Action<DataConnection> onOpen, Models.ConnectOptions connectOptions,
        CancellationToken token = default)
    {
        var jsRef = _synchronousPeer.Invoke<IJSObjectReference>("connect", peerId, new
        {
            connectOptions.Metadata,
            connectOptions.Serialization,
            connectOptions.Reliable
        });
        var dataConnection = new DataConnection(jsRef, _module);
        dataConnection.OnOpen += onOpen;
        dataConnection.Initialize();
        return dataConnection;
    }
}
