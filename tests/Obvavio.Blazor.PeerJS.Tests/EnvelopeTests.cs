/*
 * Unit tests for the PeerJS wire models. PeerJSData keeps its payload and resolved type through
 * Serialize and Deserialize, and SetDataHandlerType overrides that type. PeerJSMetadata resolves
 * only handler types, and enum descriptions give the wire names. A serialized exception container
 * comes back as a PeerJsDistantException that keeps its message chain.
 */
using Obvavio.Blazor.PeerJS.Exceptions;
using Obvavio.Blazor.PeerJS.Extents;
using Obvavio.Blazor.PeerJS.Models;
using Obvavio.Blazor.PeerJS.Services;

namespace Obvavio.Blazor.PeerJS.Tests;

public class PeerJSDataTests
{
    [Fact]
    public void RoundTripKeepsPayloadAndType()
    {
        // Serializes and then deserializes, so the checks below run on a copy rebuilt from the
        // wire form, not on the original object.
        var received = PeerJSData.Deserialize(new PeerJSData(new[] { 1, 2 }).Serialize())!;

        Assert.True(received.JSRefIs<int[]>());
        Assert.False(received.JSRefIs<string>());
        Assert.Equal(new[] { 1, 2 }, received.JSRefAs<int[]>());
        Assert.Equal(typeof(int[]), received.Type);
    }

    [Fact]
    public void SettingTheTypeReplacesTheResolvedOne()
    {
        var data = new PeerJSData("text");
        Assert.Equal(typeof(string), data.Type);

        // Overrides the type resolved from the string; JSRefIs then follows the new type, not the
        // payload.
        data.SetDataHandlerType<int>();

        Assert.Equal(typeof(int), data.Type);
        Assert.True(data.JSRefIs<int>());
    }

    [Fact]
    public void NullDataCarriesNoType()
    {
        var received = PeerJSData.Deserialize(new PeerJSData(null).Serialize())!;

        Assert.Null(received.Data);
        Assert.False(received.JSRefIs<string>());
        // With null data no type can be resolved, so reading Type throws rather than returning
        // null.
        Assert.Throws<ArgumentException>(() => received.Type);
    }
}

public class PeerJSMetadataTests
{
    [Fact]
    public void GetDataHandlerTypeResolvesOnlyHandlers()
    {
        var metadata = new Models.PeerJSMetadata();
        metadata.SetDataHandlerType<EchoHandler>();
        Assert.Equal(typeof(EchoHandler), metadata.GetDataHandlerType());

        // Pointing the name at a class that is not a handler makes the lookup yield null.
        metadata.ClassFullName = typeof(PeerJSMetadataTests).FullName;
        Assert.Null(metadata.GetDataHandlerType());
    }

    private class EchoHandler : IPeerJsRequestHandler<string, string>
    {
        public int Timeout => 0;
        public Task<string> Handle(string fileData) => Task.FromResult(fileData);
        public async Task<object> Handle(PeerJSData data) => await Handle(data.JSRefAs<string>()!);
    }
}

public class EnumExtentTests
{
    [Fact]
    public void GetDescriptionGivesTheWireName()
    {
        Assert.Equal("binary-utf8", ESerializationType.binary_utf8.GetDescription());
    }
}

public class PeerJsExceptionContainerTests
{
    [Fact]
    public void RemoteFailureArrivesAsDistantExceptionWithItsChain()
    {
        var sent = new PeerJsExceptionContainer(
            new InvalidOperationException("remote failure", new ArgumentException("inner cause")));
        // Round-trips the container the same way as any other payload before unwrapping it.
        var container = PeerJSData.Deserialize(new PeerJSData(sent).Serialize())!.JSRefAs<PeerJsExceptionContainer>()!;

        var exception = Assert.IsType<PeerJsDistantException>(container.GetException());

        Assert.Same(container, exception.PeerJsExceptionContainer);
        Assert.Equal(typeof(InvalidOperationException).FullName, container.ExceptionFullName);
        Assert.Equal("remote failure", container.Message);
        Assert.Equal("inner cause", container.InnerException?.Message);
    }
}
