/*
 * Captures an exception's type name, message and stack trace as plain properties so it can be
 * serialized, and rebuilds it as a PeerJsDistantException.
 */
using Obvavio.Blazor.PeerJS.Exceptions;

namespace Obvavio.Blazor.PeerJS.Models;

public class PeerJsExceptionContainer
{
    public PeerJsExceptionContainer()
    { }

    /// <summary>
    /// Inner exceptions are copied recursively, giving a chain of containers.
    /// </summary>
    public PeerJsExceptionContainer(Exception e)
    {
        ExceptionFullName = e.GetType().FullName;
        Message = e.Message;
        StackTrace = e.StackTrace;
        InnerException = e.InnerException == null ? null : new PeerJsExceptionContainer(e.InnerException);
    }

    public string? ExceptionFullName { get; set; }
    public string? Message { get; set; }
    public string? StackTrace { get; set; }
    public PeerJsExceptionContainer? InnerException { get; set; }

    public Exception GetException() => new PeerJsDistantException(this);
}
