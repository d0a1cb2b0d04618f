using Anum.Miscellaneous.Attributes;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Obvavio.Blazor.PeerJS.Services
{

    public interface IPeerJsRequestHandler
    {
        int Timeout { get; }
        /// <summary>
        /// The reply comes back as object, so a caller of this overload must cast it to the
        /// expected response type.
        /// </summary>
        Task<object> Handle(PeerJSData data);
    }
    /// <summary>
    /// Marks a handler that sends no reply, so the receiving side stays silent after handling.
    /// </summary>
    public interface IPeerJsNoResponseRequestHandler
    {
    }
    /// <summary>
    /// Implementers must also supply the untyped Handle, so one class serves both the typed call
    /// and the PeerJSData entry point.
    /// </summary>
    public interface IPeerJsRequestHandler<TData, TResponse> : IPeerJsRequestHandler
    {
        Task<TResponse> Handle(TData fileData);
    }

    /// <summary>
    /// Disposal goes through IAsyncDisposable, so owners must await DisposeAsync.
    /// </summary>
    [Service]
    public interface IPeerJsService : IAsyncDisposable
    {
        public string Id { get; }
        Task SetCustomConfig(string peerjsServerUrl, string id = null);
        Task EnsureIsInitialized();
        /// <summary>
        /// The provider returns the untyped interface, so T is the only compile-time tie to the
        /// handler type.
        /// </summary>
        void RegisterHandler<T>(Expression<Func<IPeerJsRequestHandler>> provider) where T : IPeerJsRequestHandler;
        /// <summary>
        /// send a request and return data
        /// </summary>
        Task<TResponse> SendRequest<TRequest, TData, TResponse>(string connexionId, TData data, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData, TResponse>;
        /// <summary>
        /// send a request without return data
        /// </summary>
        Task SendRequest<TRequest, TData>(string connexionId, TData data, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData>;
        /// <summary>
        /// start a connexion with peerId who handle TRequest
        /// </summary>
        Task<string> InitConnexion<TRequest, TData, TResponse>(string peerId, bool reliable = false, ESerializationType serializationType = ESerializationType.binary, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData, TResponse>;
        /// <summary>
        /// start a connexion with peerId who handle TRequest
        /// </summary>
        Task<string> InitConnexion<TRequest, TData>(string peerId, bool reliable = false, ESerializationType serializationType = ESerializationType.binary, int? timeout = null) where TRequest : IPeerJsRequestHandler<TData>;
        Task ClearConnexion(string connexionId);
    }
}
