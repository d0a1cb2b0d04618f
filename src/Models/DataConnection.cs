/*
 * Wraps one JavaScript data connection and relays its events into .NET. Initialize registers this
 * object's JSInvokable Exec methods as callbacks through the helper module, and each callback
 * raises the matching C# event. Data arrives as a JSON string that is turned into a PeerJSData
 * before OnData fires. Sending, closing and reading metadata go through synchronous in-process
 * calls on the connection or the module.
 */
using Obvavio.Blazor.PeerJS.Services;
using Microsoft.JSInterop;

namespace Obvavio.Blazor.PeerJS.Models;

public class DataConnection : IAsyncDisposable
{
    /// <summary>
    /// Both references must be in-process references, or the casts throw; the DotNetObjectReference
    /// created here is what the JavaScript callbacks call back into.
    /// </summary>
    public DataConnection(IJSObjectReference conn, IJSObjectReference module)
    {
        _conn = conn;
        _synchronousConn = (IJSInProcessObjectReference)conn;
        _module = module;
        _synchronousModule = (IJSInProcessObjectReference)module;
        _dotNetObjectReference = DotNetObjectReference.Create(this);
    }

    /// <summary>
    /// Disposes the connection reference and the callback handle but not the module, which is
    /// shared with the Peer that created this connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _conn.DisposeAsync();
        _dotNetObjectReference.Dispose();
    }

    public int GetBufferedAmount() => _synchronousModule.Invoke<int>("GetBufferedAmount", _conn);

    /// <summary>
    /// Must run before any event can fire; handlers added to the events afterwards still receive
    /// them, since each Exec method reads its event at call time.
    /// </summary>
    public void Initialize()
    {
        _synchronousModule.InvokeVoid("RegisterEvent", _conn, "open", _dotNetObjectReference, nameof(ExecOnOpen), 0);
        _synchronousModule.InvokeVoid("RegisterEvent", _conn, "close", _dotNetObjectReference, nameof(ExecOnClose), 0);
        _synchronousModule.InvokeVoid("RegisterEvent", _conn, "disconnected", _dotNetObjectReference, nameof(ExecOnDisconnected), 0);
        _synchronousModule.InvokeVoid("RegisterEvent", _conn, "data", _dotNetObjectReference, nameof(ExecOnData), 1);
        _synchronousModule.InvokeVoid("RegisterEventWithRefParam", _conn, "error", _dotNetObjectReference, nameof(ExecOnError));
    }

    #region Events

    public event Action<DataConnection>? OnOpen;

    [JSInvokable]
    public void ExecOnOpen()
    {
        OnOpen?.Invoke(this);
    }

    public event Action<DataConnection>? OnClose;

    [JSInvokable]
    public void ExecOnClose()
    {
        OnClose?.Invoke(this);
    }

    public event Action<DataConnection>? OnDisconnected;

    [JSInvokable]
    public void ExecOnDisconnected()
    {
        OnDisconnected?.Invoke(this);
    }

    public event Action<PeerJSData>? OnData;

    /// <summary>
    /// Receives the envelope as a JSON string and deserializes it into a PeerJSData before raising
    /// OnData.
    /// </summary>
    [JSInvokable]
    public void ExecOnData(string data)
    {
        OnData?.Invoke(PeerJSData.Deserialize(data)!);
    }

    public event Action<IJSObjectReference>? OnError;

    [JSInvokable]
    public void ExecOnError(IJSObjectReference errorObject)
    {
        OnError?.Invoke(errorObject);
    }

    #endregion

    #region Send requests

    public void Send<TData>(TData data, string? requestId = null)
    {
        // Data is wrapped in an envelope so the receiver can check its type with JSRefIs before
        // converting it, and a reply can name the request it answers.
        _synchronousConn.InvokeVoid("send", new PeerJSData(data) { RequestId = requestId }.Serialize());
    }

    #endregion

    public void Close()
    {
        _synchronousConn.InvokeVoid("close");
    }

    public void Destroy()
    {
        _synchronousConn.InvokeVoid("destroy");
    }

    public PeerJSMetadata? GetMetadata() => _synchronousModule.Invoke<PeerJSMetadata>("GetMetadata", _conn);

    private readonly DotNetObjectReference<DataConnection> _dotNetObjectReference;
    private readonly IJSObjectReference _conn;
    private readonly IJSInProcessObjectReference _synchronousConn;
    private readonly IJSObjectReference _module;
    private readonly IJSInProcessObjectReference _synchronousModule;
}
