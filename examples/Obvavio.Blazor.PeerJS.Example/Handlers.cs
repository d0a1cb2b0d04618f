using Obvavio.Blazor.PeerJS.Services;

namespace Obvavio.Blazor.PeerJS.Example;

/// <summary>
/// Answers the text upper-cased; an empty text throws, so the sender gets a PeerJsDistantException.
/// </summary>
public class UpperCaseHandler : IPeerJsRequestHandler<string, string>
{
    public int Timeout => 10000;

    public Task<string> Handle(string fileData) => string.IsNullOrEmpty(fileData)
        ? throw new ArgumentException("The text is empty.")
        : Task.FromResult(fileData.ToUpperInvariant());

    public async Task<object> Handle(PeerJSData data) => await Handle(data.JSRefAs<string>()!);
}

/// <summary>
/// One-way handler: the text is handed to the page's log, and no reply is sent.
/// </summary>
public class LogHandler : IPeerJsRequestHandler<string>
{
    public static event Action<string>? Received;

    public int Timeout => 10000;

    public Task Handle(string fileData)
    {
        Received?.Invoke(fileData);
        return Task.CompletedTask;
    }

    public async Task<object> Handle(PeerJSData data)
    {
        await Handle(data.JSRefAs<string>()!);
        return null!;
    }
}
