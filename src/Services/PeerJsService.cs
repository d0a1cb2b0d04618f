namespace Obvavio.Blazor.PeerJS.Services;

using Obvavio.Blazor.PeerJS.Extents;
using Obvavio.Blazor.PeerJS.Models;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A service for managing PeerJS connections and communications.
/// </summary>
/// <param name="jsRuntime">The JavaScript runtime interface.</param>
/// <param name="logger">The logger instance.</param>
public class PeerJsService(IJSRuntime jsRuntime, ILogger<PeerJsService> logger) : IPeerJsService, IAsyncDisposable
{
    /// <summary>
    /// The lifespan of a connection. All connections older than this lifespan will be closed. (Default: 30 minutes)
    /// </summary>
    private readonly TimeSpan _connexionLifeSpan = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The logger instance.
    /// </summary>
    private readonly ILogger<PeerJsService> _logger = logger;

    /// <summary>
    /// A lazy-loaded JavaScript module task for handling PeerJS operations.
    /// </summary>
    private readonly Lazy<Task<IJSObjectReference>> _moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>("import", $"./_content/{typeof(PeerJsService).Assembly.GetName().Name}/peerjs-helper.js?cacheVersion={Guid.NewGuid()}").AsTask());

    /// <summary>
    /// A dictionary containing all active connections.
    /// </summary>
    private readonly Dictionary<string, DataConnection> _connexions = [];

    /// <summary>
    /// Keeps track of when each connection was last used (added, fetched or updated).
    /// </summary>
    /// <remarks>
    /// Used to automatically clear unused connections.
    /// </remarks>
    private readonly Dictionary<string, DateTime> _connexionsLastUpdate = [];

    /// <summary>
    /// Holds functions to create request handlers for incoming messages.
    /// </summary>
    private readonly Dictionary<Type, Expression<Func<IPeerJsRequestHandler>>> _handler = [];

    /// <summary>
    /// The PeerJS peer instance.
    /// </summary>
    private Peer? _peer;

    /// <summary>
    /// The default period, in milliseconds, after which requests time out.
    /// </summary>
    private int DefaultTimeout => 1000 * 60;

    /// <summary>
    /// Id of active peer
    /// </summary>
    public string? Id => _peer?.Id;

    #region Init and peer stuff

    /// <summary>
    /// Initializes a new PeerJS instance with custom configuration and returns its unique ID.
    /// </summary>
    /// <param name="peerjsServerUrl">
    /// The url of a PeerJS server. (Default: Use public Peerjs servers from <see href="https://github.com/peers/peerjs-server/tree/master">peers/peerjs-server</see>)
    /// </param>
    /// <param name="id">Choose an id for your peer, otherwise will be random generated.</param>
    /// <returns>task</returns>
    public async Task SetCustomConfig(string peerjsServerUrl, string? id = null)
    {
        // Any earlier peer is ended and disposed before it is replaced.
        if (_peer != null)
        {
            await _peer.DisposeAsync();
        }

        // The count starts at 0, so WaitAsync below blocks until OnOpen releases it once.
        SemaphoreSlim semaphoreSlim = new(0, 1);

        try
        {
            // The import runs once per service. The GUID in the query string gives each instance
            // its own URL, so a cached copy is not reused.
            var module = await _moduleTask.Value;

            _peer = Peer.BuildPeer(module, id, peerjsServerUrl);

            _peer.OnConnection += OnConnection;
            _peer.OnOpen += OnOpen;
            //Initialize peer object
            _peer.Initialize();
            //Wait for peer ready; a peer that never opens is ended, so a later call starts a new one
            if (!await semaphoreSlim.WaitAsync(DefaultTimeout))
            {
                await _peer.DisposeAsync();
                _peer = null;
                throw new TimeoutException($"timeout {DefaultTimeout} milliseconds");
            }
            return;

            // Unsubscribes itself after the first open, so a later open event cannot Release a
            // semaphore that has been disposed.
            void OnOpen(string id)
            {
                //Tell js method is call
                semaphoreSlim.Release();
                _peer.OnOpen -= OnOpen;
            }
        }
        finally
        {
            semaphoreSlim.Dispose();
        }
    }

    /// <summary>
    /// Ensures that the peer instance is initialized.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task EnsureIsInitialized()
    {
        // A peer is built only when none is held. Later calls go straight to the Id check below.
        // The module is awaited before the check, so calls that start together build one peer.
        var module = await _moduleTask.Value;
        if (_peer == null)
        {
            SemaphoreSlim semaphoreSlim = new(0, 1);

            try
            {
                _peer = Peer.BuildPeer(module);

                _peer.OnConnection += OnConnection;
                //Need for wait peer connection is ready
                _peer.OnOpen += OnOpen;
                //Initialize peer object in js
                _peer.Initialize();
                //Wait for peer ready; a peer that never opens is ended, so a later call starts a new one
                if (!await semaphoreSlim.WaitAsync(DefaultTimeout))
                {
                    await _peer.DisposeAsync();
                    _peer = null;
                    throw new TimeoutException($"timeout {DefaultTimeout} milliseconds");
                }
            }
            finally
            {
                semaphoreSlim.Dispose();
            }

            return;

            void OnOpen(string id)
            {
                //Tell js method is call
                semaphoreSlim.Release();
                _peer.OnOpen -= OnOpen;
            }
        }

        //Wait for peer id ready
        while (Id == null)
        {
            // Checks every 10 ms until the peer has an id, or until a peer that timed out is dropped.
            if (_peer == null)
            {
                throw new TimeoutException($"timeout {DefaultTimeout} milliseconds");
            }

            await Task.Delay(10);
        }
    }
    #endregion

    /// <summary>
    /// Registers a request handler for a specific data type.
    /// </summary>
    /// <typeparam name="T">The type of the request handler.</typeparam>
    /// <param name="provider">The expression to provide the request handler instance.</param>
    public void RegisterHandler<T>(Expression<Func<IPeerJsRequestHandler>> provider) where T : IPeerJsRequestHandler => this._handler[typeof(T)] = provider;

    /// <summary>
    /// Sends a request to the connected peer and returns a response.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request handler.</typeparam>
    /// <typeparam name="TData">The type of the data to send.</typeparam>
    /// <typeparam name="TResponse">The type of the response.</typeparam>
    /// <param name="connexionId">The connexion ID.</param>
    /// <param name="data">The data to send.</param>
    /// <param name="timeout">The timeout duration in milliseconds.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the response.</returns>
    public async Task<TResponse?> SendRequest<TRequest, TData, TResponse>(string connexionId, TData? data, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData, TResponse>
    {
        await EnsureIsInitialized();
        await ClearExpiredConnexions();

        Exception? exception = null;

        PeerJSData? peerJsData = null;

        TResponse? response = default;

        // Ties the reply to this request, when several requests share the connexion.
        var requestId = Guid.NewGuid().ToString();

        // Starts at 0 with a maximum of 1, so WaitAsync blocks until the first reply. A second
        // Release throws, and OnData catches that.
        SemaphoreSlim semaphoreSlim = new(0, 1);

        try
        {
            //Get DataConnection
            var conn = GetDataConnection(connexionId) ?? throw new KeyNotFoundException($"connexion {connexionId} not found");

            // The link must have been opened for this same TRequest. Otherwise the remote would
            // route the data to another handler.
            if (conn.GetMetadata()?.GetDataHandlerType() != typeof(TRequest))
            {
                throw new NotSupportedException();
            }

            // Subscribing before Send means a reply that comes back quickly is still caught.
            conn.OnData += OnData;

            conn.Send(data, requestId);

            // The timeout is in milliseconds and defaults to 60000 (one minute).
            if (!await semaphoreSlim.WaitAsync(timeout ?? DefaultTimeout))
            {
                // Unhooking stops later replies from releasing the semaphore once it has been
                // disposed.
                conn.OnData -= OnData;
                throw new TimeoutException($"timeout {timeout ?? DefaultTimeout} milliseconds");
            }

            conn.OnData -= OnData;

            try
            {
                // The reply is either a TResponse or the PeerJsExceptionContainer the remote wraps
                // around a handler failure, so a remote error is rethrown here as a local
                // exception.
                if (peerJsData.JSRefIs<TResponse>())
                {
                    response = peerJsData.JSRefAs<TResponse>();
                }
                else
                {
                    exception = peerJsData.JSRefAs<PeerJsExceptionContainer>()?.GetException();
                }
            }
            catch (Exception exc)
            {
                // A failed conversion is rethrown the same way as a remote error.
                exception = exc;
            }

            if (exception != null)
            {
                throw exception;
            }

            return response;
        }
        finally
        {
            semaphoreSlim.Dispose();
        }

        void OnData(PeerJSData receivedData)
        {
            // Replies to other requests are left to their own callers. If several messages arrive
            // before the wait ends, the last one is the one read.
            if (receivedData?.RequestId != requestId)
            {
                return;
            }

            peerJsData = receivedData;
            //try to release the semaphore, same message can be received multiple times.
            try
            {
                semaphoreSlim.Release();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, e.Message);
                //The semaphore has already been released
            }
        }
    }

    /// <summary>
    /// Sends a request to the connected peer.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request handler.</typeparam>
    /// <typeparam name="TData">The type of the data to send.</typeparam>
    /// <param name="connexionId">The connexion ID.</param>
    /// <param name="data">The data to send.</param>
    /// <param name="timeout">The timeout duration in milliseconds.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task SendRequest<TRequest, TData>(string connexionId, TData data, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData>
    {
        // This one-way variant sends and returns without waiting for any reply.
        await EnsureIsInitialized();
        await ClearExpiredConnexions();

        //Get DataConnection
        var conn = GetDataConnection(connexionId) ?? throw new KeyNotFoundException($"connexion {connexionId} not found");

        if (conn.GetMetadata()?.GetDataHandlerType() != typeof(TRequest))
        {
            throw new NotSupportedException();
        }

        conn.Send(data);
    }

    /// <summary>
    /// Initializes a connexion with a specific request handler and data type.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request handler.</typeparam>
    /// <typeparam name="TData">The type of the data to send.</typeparam>
    /// <typeparam name="TResponse">The type of the response.</typeparam>
    /// <param name="peerId">The remote peer ID.</param>
    /// <param name="reliable">Whether the connexion should be reliable.</param>
    /// <param name="serializationType">The serialization type for the data.</param>
    /// <param name="timeout">The timeout duration in milliseconds.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the connexion ID.</returns>
    public async Task<string> InitConnexion<TRequest, TData, TResponse>(string peerId, bool reliable = false, ESerializationType serializationType = ESerializationType.none, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData, TResponse>
    {
        await EnsureIsInitialized();
        await ClearExpiredConnexions();

        var id = Guid.NewGuid().ToString();

        await ClearConnexion(id);

        SemaphoreSlim semaphoreSlim = new(0, 1);

        try
        {
            // Source lets the remote ignore links from itself. Id is the key that both sides store
            // the link under.
            Models.PeerJSMetadata meta = new()
            {
                Source = Id,
                Id = id,
            };

            // The remote reads this type to choose the handler registered for TRequest.
            // SendRequest checks it against its own TRequest.
            meta.SetDataHandlerType<TRequest>();

            // EnsureIsInitialized above has set _peer and Id.
            var conn = _peer!.Connect(peerId, OnOpen, new Models.ConnectOptions()
            {
                Reliable = reliable,
                Metadata = meta,
                Serialization = serializationType.GetDescription(),
            });

            if (!await semaphoreSlim.WaitAsync(timeout ?? DefaultTimeout))
            {
                conn.OnOpen -= OnOpen;
                // The connection that never opened is closed and disposed, not left behind.
                conn.Close();
                await conn.DisposeAsync();
                throw new TimeoutException($"timeout {timeout ?? DefaultTimeout} milliseconds");
            }

            conn.OnOpen -= OnOpen;

            // The connection is stored only once it has opened. On timeout nothing is stored.
            RegisterConnexion(conn, id);

            return id;
        }
        finally
        {
            semaphoreSlim.Dispose();
        }

        void OnOpen(DataConnection dataConnection)
        {
            try
            {
                semaphoreSlim.Release();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, e.Message);
                //The semaphore has already been released
            }
        }
    }

    /// <summary>
    /// Initializes a connexion.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request handler.</typeparam>
    /// <typeparam name="TData">The type of the data to send.</typeparam>
    /// <param name="peerId">The remote peer ID.</param>
    /// <param name="reliable">Whether the connexion should be reliable.</param>
    /// <param name="serializationType">The serialization type for the data.</param>
    /// <param name="timeout">The timeout duration in milliseconds.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the connexion ID.</returns>
    public async Task<string> InitConnexion<TRequest, TData>(string peerId, bool reliable = false, ESerializationType serializationType = ESerializationType.binary, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData>
    {
        // Same flow as the overload with a response, except that serialization defaults to binary
        // instead of none.
        await EnsureIsInitialized();
        await ClearExpiredConnexions();

        var id = Guid.NewGuid().ToString();

        await ClearConnexion(id);

        SemaphoreSlim semaphoreSlim = new(0, 1);

        try
        {
            Models.PeerJSMetadata meta = new()
            {
                Source = Id,
                Id = id,
            };

            meta.SetDataHandlerType<TRequest>();

            var conn = _peer!.Connect(peerId, OnOpen, new Models.ConnectOptions()
            {
                Reliable = reliable,
                Metadata = meta,
                Serialization = serializationType.GetDescription(),
            });

            if (!await semaphoreSlim.WaitAsync(timeout ?? DefaultTimeout))
            {
                conn.OnOpen -= OnOpen;
                // The connection that never opened is closed and disposed, not left behind.
                conn.Close();
                await conn.DisposeAsync();
                throw new TimeoutException($"timeout {timeout ?? DefaultTimeout} milliseconds");
            }

            conn.OnOpen -= OnOpen;

            RegisterConnexion(conn, id);

            return id;
        }
        finally
        {
            semaphoreSlim.Dispose();
        }

        void OnOpen(DataConnection e)
        {
            try
            {
                semaphoreSlim.Release();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, exception.Message);
                //The semaphore has already been released
            }
        }
    }

    /// <summary>
    /// Clears a connection and removes it from the connection pool.
    /// </summary>
    /// <param name="connexionId">The connexion ID.</param>
    /// <returns>task</returns>
    public async Task ClearConnexion(string connexionId)
    {
        // The connection is read before it is removed from both maps, so it can still be closed
        // afterwards.
        _connexions.TryGetValue(connexionId, out var conn);
        _connexionsLastUpdate.Remove(connexionId);
        _connexions.Remove(connexionId);

        if (conn != null)
        {
            // await using disposes the connection whether or not Close throws.
            await using (conn)
            {
                try
                {
                    // OnCloseConnexion is unhooked before Close so the close event does not
                    // re-enter ClearConnexion for this id.
                    conn.OnClose -= OnCloseConnexion;
                    conn.Close();
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Disposes of the resources used by the <see cref="PeerJsService"/> instance.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async ValueTask DisposeAsync()
    {
        if (_peer != null)
        {
            await _peer.DisposeAsync();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Retrieves the requested connexion and refreshes its last update time.
    /// </summary>
    /// <param name="connexionId">The active connexion ID.</param>
    /// <returns>The requested connexion, otherwise null.</returns>
    private DataConnection? GetDataConnection(string connexionId)
    {
        _connexions.TryGetValue(connexionId, out var conn);
        _connexionsLastUpdate[connexionId] = DateTime.Now;
        return conn;
    }

    /// <summary>
    /// Clears the connexions whose last update is older than the connexion lifespan.
    /// </summary>
    /// <returns>task</returns>
    private async Task ClearExpiredConnexions()
    {
        foreach (var connexionId in _connexionsLastUpdate.Where(c => DateTime.Now - c.Value > _connexionLifeSpan).Select(c => c.Key).ToList())
        {
            await ClearConnexion(connexionId);
        }
    }

    #region connexion received from remote

    /// <summary>
    /// Occurs when a new connection is received.
    /// </summary>
    /// <param name="conn">The received connection.</param>
    private async void OnConnection(DataConnection conn)
    {
        // This is async void, so the outer catch keeps failures from escaping the event.
        try
        {
            var metadata = conn.GetMetadata();

            if (metadata == null)
            {
                return;
            }

            // Connections opened by this same peer are ignored.
            if (metadata.Source == Id)
            {
                return;
            }

            // A duplicate metadata Id keeps the first connection, and the new one gets no
            // handlers.
            if (!RegisterConnexion(conn, metadata.Id))
            {
                return;
            }

            // A null type makes Dictionary.TryGetValue throw, and the outer catch logs it.
            var handlerType = metadata.GetDataHandlerType()!;

            _handler.TryGetValue(handlerType, out var createHandlerExpression);

            // The handler is built once per incoming connection and shared by all of its messages.
            // With no registration it stays null.
            IPeerJsRequestHandler? handler = createHandlerExpression?.Compile()();

            conn.OnData += OnData;

            //remove event when remote close connexion.
            conn.OnClose += OnClose;
            return;

            // This is async void, so every exception is caught inside rather than escaping onto
            // the caller's context.
            async void OnData(PeerJSData data)
            {
                object? result = null;

                //Data || result

                if (data != null)
                {
                    try
                    {
                        // With no registered handler, the NotImplementedException is wrapped and
                        // sent back, so the sender gets an error rather than waiting for its
                        // timeout.
                        result = handler == null ? throw new NotImplementedException() : await handler.Handle(data);
                    }
                    catch (Exception e)
                    {
                        // Wrapping keeps the reply non-null, and SendRequest rethrows it on the
                        // sender's side.
                        result = new PeerJsExceptionContainer(e); //Result can't be null
                    }
                }

                // Silence happens only when the result is null and the handler is a no-response
                // handler. Any other null result is still sent.
                if (result == null && handler is IPeerJsNoResponseRequestHandler)
                {
                    return;
                }

                //Send data || result
                //N'envoyer que lorsque Data n'est pas null ou lorsque le process demande une reponse
                try
                {
                    conn.Send(result, data?.RequestId);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            // This removes only this method's handlers. The map entry is cleared through
            // OnCloseConnexion, which RegisterConnexion hooked.
            void OnClose(DataConnection obj)
            {
                conn.OnData -= OnData;
                conn.OnClose -= OnClose;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    /// <summary>
    /// Registers a new connexion.
    /// </summary>
    /// <param name="conn">The received or opened connexion.</param>
    /// <param name="id">The connexion ID.</param>
    /// <returns>True if successful, otherwise false.</returns>
    private bool RegisterConnexion(DataConnection conn, string id)
    {
        // TryAdd fails on an existing id, which keeps the first registration.
        if (!_connexions.TryAdd(id, conn))
        {
            return false;
        }

        // When the remote closes, ClearConnexion removes the entry and closes the connection.
        conn.OnClose += OnCloseConnexion;
        _connexionsLastUpdate[id] = DateTime.Now;
        return true;
    }

    /// <summary>
    /// Occurs when a connexion is closed.
    /// </summary>
    /// <param name="obj">The closed connexion.</param>
    private async void OnCloseConnexion(DataConnection? obj)
    {
        // The metadata Id is the same key RegisterConnexion stored the connection under.
        var id = obj?.GetMetadata()?.Id;

        if (id != null)
        {
            await ClearConnexion(id);
        }
    }
    #endregion
}
