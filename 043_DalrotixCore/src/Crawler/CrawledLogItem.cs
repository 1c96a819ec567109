/*
 * A poolable row describing one URL's crawl state, kept for display and serialization. Reset
 * returns a leased item to a blank state, and Snapshot gives a detached copy that can outlive the
 * pooled instance.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler
{
    public sealed class CrawledLogItem : IPoolable<CrawledLogItem>
    {
        /// <summary>
        /// These two pool bookkeeping flags are left out of JSON output, and Reset leaves them
        /// alone.
        /// </summary>
        [JsonIgnore]
        public bool IsFirstLease { get; set; }

        [JsonIgnore]
        public bool IsCheckedOut { get; set; }

        public string Url { get; set; }
        public string Status { get; set; }
        public int Depth { get; set; }
        public string HttpStatus { get; set; }
        public string ContentType { get; set; }
        public string IndexableStatus { get; set; }
        public string RequestTime { get; set; }
        public UriSource Source { get; set; }

        public string WorkState { get; set; }

        public int AttemptNumber { get; set; }

        public long RowRevision { get; set; } = 0;
        public string WaitingReason { get; set; }

        public DateTimeOffset? RetryDeadlineUtc { get; set; }

        public int? PreviousHttpStatus { get; set; }

        public string LogicalKey { get; set; }

        public bool IsActiveProbe { get; set; }

        public CrawledLogItem Snapshot()
        {
            // MemberwiseClone is a shallow copy, so any reference-typed member points at the same
            // object as the source.
            CrawledLogItem clone = (CrawledLogItem)MemberwiseClone();
            clone.IsFirstLease = false; // first lease belongs to the source pool
            clone.IsCheckedOut = false; // real non-pooled object now
            return clone;
        }

        /// <summary>
        /// Clears every data property but leaves IsFirstLease and IsCheckedOut for the pool to
        /// manage. Source goes back to UriSource.Root rather than to the type's default value.
        /// </summary>
        public void Reset()
        {
            Url = null;
            Status = null;
            Depth = 0;
            HttpStatus = null;
            ContentType = null;
            IndexableStatus = null;
            RequestTime = null;
            // Root is the starting source value for a reused item.
            Source = UriSource.Root;
            WorkState = null;
            AttemptNumber = 0;
            RowRevision = 0;
            WaitingReason = null;
            RetryDeadlineUtc = null;
            PreviousHttpStatus = null;
            LogicalKey = null;
            IsActiveProbe = false;
        }
    }
}
