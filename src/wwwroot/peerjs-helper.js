// Helper module that Peer and Models.DataConnection call synchronously. It uses the page's PeerJS
// client: the global Peer of the npm package peerjs 1.4.7, which the host page loads.

/** Builds a peer on PeerJS's default server. */
export function buildPeer() {
    return new Peer();
}

/** Builds a peer with the given id, or a server-given one when it is null, on the server that the url names. */
export function buildPeerCustomHost(peerId, peerUrl) {
    const url = new URL(peerUrl);
    const secure = url.protocol === "https:";
    return new Peer(peerId ?? undefined, {
        host: url.hostname,
        port: Number(url.port) || (secure ? 443 : 80),
        path: url.pathname,
        secure: secure
    });
}

/** Forwards the event's first argCount arguments to the .NET method. */
export function RegisterEvent(target, eventName, dotNetRef, methodName, argCount) {
    target.on(eventName, (...args) => dotNetRef.invokeMethod(methodName, ...args.slice(0, argCount)));
}

/** Forwards the event's one argument to the .NET method as an object reference. */
export function RegisterEventWithRefParam(target, eventName, dotNetRef, methodName) {
    target.on(eventName, arg => dotNetRef.invokeMethod(methodName, DotNet.createJSObjectReference(arg)));
}

export function GetMetadata(conn) {
    return conn.metadata;
}

export function GetBufferedAmount(conn) {
    return conn.dataChannel.bufferedAmount;
}
