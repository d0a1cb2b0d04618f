/*
 * Wraps a PeerJsExceptionContainer in an exception with a fixed message, so an error reported by
 * the other peer can be thrown locally.
 */
using System;
using Obvavio.Blazor.PeerJS.Models;

namespace Obvavio.Blazor.PeerJS.Exceptions
{
    public class PeerJsDistantException : Exception
    {
        public PeerJsDistantException(PeerJsExceptionContainer peerJsExceptionContainer) :
            base("Exception has been thrown on the other peer side. See Details in PeerJsExceptionContainer.")
        {
            // Kept exactly as passed in, with no null check, so the property can be null.
            PeerJsExceptionContainer = peerJsExceptionContainer;
        }

        public PeerJsExceptionContainer PeerJsExceptionContainer { get; }
    }
}
