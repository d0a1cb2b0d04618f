/*
 * Wraps a JavaScript data connection object, relaying its "open" and "data" events to .NET events
 * and forwarding send and close calls to it. Initialize must run first: it creates the .NET object
 * reference and asks the shared module to register both callbacks, so OnOpen and OnData can be
 * raised only after that. Payloads go out wrapped in PeerJSData and arrive as PeerJSData.
 */
using Microsoft.JSInterop;

namespace Obvavio.Blazor.PeerJS.Services;

public class DataConnection(IJSObjectReference conn, IJSObjectReference module)
    : IAsyncDisposable
{
    private readonly IJSObjectReference _conn = conn;
    private readonly IJSObjectReference _module = module;
    private DotNetObjectReference<DataConnection>? _connRef;

    public async Task Initialize(CancellationToken token = default)
    {
        // The reference is kept in a field so DisposeAsync can release it.
        _connRef = DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync(
            "RegisterEvent",
            token,
            _conn,
            "open",
            _connRef,
            nameof(ExecOnOpen),
            PeerJsResultType.OnOpen
        );
        await _module.InvokeVoidAsync(
            "RegisterEvent",
            token,
            _conn,
            "data",
            _connRef,
            nameof(ExecOnData),
            PeerJsResultType.OnData
        );
    }

    [JSInvokable]
    public void ExecOnOpen()
    {
        OnOpen?.Invoke(this);
    }

    [JSInvokable]
    public void ExecOnData(PeerJSData data)
    {
        OnData?.Invoke(data);
    }

    public event Action<DataConnection>? OnOpen;

    public async Task Send<TData>(TData data, CancellationToken token = default)
    {
        await _conn.InvokeVoidAsync("send", token, new PeerJSData(data));
    }

    public event Action<PeerJSData>? OnData;

    public async Task Close()
    {
        await _conn.InvokeVoidAsync("close");
    }

    /// <summary>
    /// Disposes the JS connection handle first, then the callback reference; the shared module
    /// handle is not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _conn.DisposeAsync();
        _connRef?.Dispose();
    }

    public async Task<PeerJSMetadata?> GetMetadata()
    {
        return await _module.InvokeAsync<PeerJSMetadata?>("GetMetadata", _conn);
    }
}
