using System.Net;
using System.Text.Json.Serialization;
using PuppeteerSharp;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// Pooled per-resource network record; Reset must clear every field, or values leak into the
    /// next lease of the same instance.
    /// </summary>
    public sealed class EntryItem : IPoolable<EntryItem>
    {
        /// <summary>
        /// Buffer underlying <see cref="Body"/>. <c>_bodyLength</c> distinguishes valid bytes from
        /// rental slack, since a rented buffer can be bigger than the body it holds.
        /// </summary>
        private byte[] _body;
        /// <summary>
        /// Count of valid bytes in _body, which can be smaller than _body.Length when the buffer is
        /// rented.
        /// </summary>
        private int _bodyLength;
        /// <summary>
        /// True only while _body came from SetBody; only such buffers are handed back to ArrayPool.
        /// </summary>
        private bool _isBodyRented;

        [JsonIgnore]
        public bool IsFirstLease { get; set; } = false;

        [JsonIgnore]
        public bool IsCheckedOut { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public Uri Uri { get; set; }
        public UriEntry UriEntry { get; set; }
        public string OriginalRequestUrl { get; set; }
        public Chrome.Cdp.NetworkRequestRecord NetworkRequestRecord { get; set; }

        /// <summary>
        /// The response body for this resource. The buffer may be rented from <see cref="System.Buffers.ArrayPool{T}"/>
        /// with the actual byte count tracked separately — read <see cref="BodyLength"/> or <see cref="GetBodySpan"/>
        /// when slicing rental slack. The array-shaped getter allocates a fresh trimmed array on each access.
        /// </summary>
        public byte[] Body
        {
            get
            {
                // Null or empty bodies return the field as is, so a zero-length body keeps its
                // original array.
                if (_body is null || _bodyLength <= 0)
                {
                    return _body;
                }

                // Allocates a fresh trimmed array each call; GetBodySpan() avoids the allocation.
                return _body.AsSpan(0, _bodyLength).ToArray();
            }
            set
            {
                // Return any earlier rental before replacing it, or that buffer leaves the pool
                // for good.
                if (_isBodyRented && _body is not null)
                {
                    // The rental is cleared on return so one response's bytes cannot show up in a
                    // later rental.
                    System.Buffers.ArrayPool<byte>.Shared.Return(_body, clearArray: true);
                    _isBodyRented = false;
                }

                _body = value;
                // A caller-owned array is fully valid, so its whole length counts as body; null
                // gives zero.
                _bodyLength = value?.Length ?? 0;
                // Arrays set here are never returned to the pool, whoever allocated them.
                _isBodyRented = false;
            }
        }

        public int FileByteSize { get; set; }
        public string RequestId { get; set; }
        public bool IsInternal { get; set; }
        public bool IsSubdomain { get; set; }
        public bool IsRedirect { get; set; }
        public string RedirectToUrl { get; set; }
        public double TransferSize { get; set; }
        public long EncodedDataLength { get; set; }
        public ResourceType Type { get; set; }
        public long? WastedBytes { get; set; }
        public double? WastedPercentage { get; set; }

        public int? FailedFontDisplayUrls { get; set; }
        public int? PassedFontDisplayUrls { get; set; }
        public HttpStatusCode? StatusCode { get; set; }
        public string Initiator { get; set; }
        public string MimeType { get; set; }
        public double? TimeToFirstByte { get; set; }
        public string Protocol { get; set; }
        public string RenderBlockingStatus { get; set; }
        // Request timings, null = not captured
        public double? TimingStartTime { get; set; }
        public double? TimingRequestStart { get; set; }
        public double? TimingResponseStart { get; set; }
        public double? TimingResponseEnd { get; set; }
        public long? TimingDecodedBodySize { get; set; }

        internal bool? IsFirstPartyOrCdn { get; set; }

        /// <summary>
        /// Sets the response body to a rented buffer with a tracked valid byte count. The full rental is
        /// returned to the pool on reset; consumers slicing the body should use <see cref="BodyLength"/>
        /// and <see cref="GetBodySpan"/> rather than the buffer's <c>Length</c>.
        /// </summary>
        public void SetBody(byte[] rentedBytes, int actualLength)
        {
            // Swapping in a new rental first releases the old one; passing the same array twice
            // would return it while still held.
            if (_isBodyRented && _body is not null)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(_body, clearArray: true);
            }

            _body = rentedBytes;
            // actualLength is trusted as given; it must not exceed rentedBytes.Length, or the span
            // slices throw.
            _bodyLength = actualLength;
            _isBodyRented = true;
        }

        /// <summary>
        /// True when the response declares an image MIME type.
        /// </summary>
        public bool IsImage => !string.IsNullOrEmpty(MimeType) && MimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Zero-copy view of the valid response body bytes. Prefer this over <see cref="Body"/> in internal
        /// code paths — it avoids the per-call slice allocation and respects rental slack.
        /// </summary>
        public ReadOnlySpan<byte> GetBodySpan()
        {
            // Empty span for both null and zero length, so callers need no null check.
            if (_body is null || _bodyLength <= 0)
            {
                return [];
            }

            return _body.AsSpan(0, _bodyLength);
        }

        /// <summary>
        /// Number of valid bytes in <see cref="Body"/>. Use this rather than <c>Body.Length</c> when working
        /// with pooled rentals.
        /// </summary>
        public int BodyLength => _bodyLength;

        public void Reset()
        {
            // Release the rental before dropping the reference; once _body is nulled the buffer
            // cannot be returned.
            if (_isBodyRented && _body is not null)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(_body, clearArray: true);
            }

            _body = null;
            _bodyLength = 0;
            _isBodyRented = false;
            UrlHash = default;
            Uri = default;
            UriEntry = default;
            OriginalRequestUrl = default;
            NetworkRequestRecord = default;
            FileByteSize = default;
            RequestId = default;
            IsInternal = default;
            IsSubdomain = default;
            IsRedirect = default;
            RedirectToUrl = default;
            TransferSize = default;
            EncodedDataLength = default;
            Type = default;
            WastedBytes = default;
            WastedPercentage = default;
            FailedFontDisplayUrls = default;
            PassedFontDisplayUrls = default;
            StatusCode = default;
            Initiator = default;
            MimeType = default;
            TimeToFirstByte = default;
            Protocol = default;
            RenderBlockingStatus = default;
            // Timings reset to null, not zero, since null means not captured.
            TimingStartTime = null;
            TimingRequestStart = null;
            TimingResponseStart = null;
            TimingResponseEnd = null;
            TimingDecodedBodySize = null;
            IsFirstPartyOrCdn = null;
        }
    }
}
