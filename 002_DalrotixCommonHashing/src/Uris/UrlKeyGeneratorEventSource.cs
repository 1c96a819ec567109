/*
 * Declares an EventSource named UrlKeyGenerator with a shared Log instance and two informational
 * events that mark the start and end of key computation; each event's ID matches the number passed
 * to WriteEvent.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace Dalrotix.Common.Hashing.Uris
{
    [EventSourceAttribute(Name = "UrlKeyGenerator")]
    public sealed class UrlKeyGeneratorEventSource : EventSource
    {
        public static readonly UrlKeyGeneratorEventSource Log = new UrlKeyGeneratorEventSource();
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Activity StartComputeKey()
        {
            // The returned Activity is not started; the caller must call Start on it.
            return new Activity("ComputeKey");
        }
        
        
        [Event(1, Level = EventLevel.Informational)]
        public void ComputeKeyStarted() => WriteEvent(1);
    
        [Event(2, Level = EventLevel.Informational)]
        public void ComputeKeyCompleted() => WriteEvent(2);
        
    }
}
