/*
 * A handler whose Handle method takes a typed payload and returns a Task.
 */
using System.Threading.Tasks;

namespace Obvavio.Blazor.PeerJS.Services;

public interface IPeerJsRequestHandler<TData> : IPeerJsNoResponseRequestHandler, IPeerJsRequestHandler
{
    public Task Handle(TData fileData);
}
