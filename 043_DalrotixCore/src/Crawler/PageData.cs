/*
 * Holds one downloaded page and is reused through an object pool: its raw bytes, charset, decoded
 * body, parsed HTML and download time. Bytes come either as a plain array through the Bytes setter
 * or as a pool-rented array through SetBytes. Reset hands any rented array back before the object
 * is reused.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json.Serialization;
using Dalrotix.Core.Html;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Crawler;

public sealed class PageData : IPoolable<PageData>
{
    private byte[] _bytes;
    private int _bytesLength;
    private bool _isBytesRented;

    [JsonIgnore]
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    public bool HasHtml => HtmlDocument?.HasResponseHtml ?? false;

    public byte[] Bytes
    {
        // Copies only the valid prefix, so a rented 4096-byte array holding 1500 bytes yields a
        // new 1500-byte array; a null or zero-length buffer is returned as is.
        get => _bytes == null || _bytesLength <= 0
            ? _bytes
            : _bytes.AsSpan(0, _bytesLength).ToArray();

        set
        {
            if (_isBytesRented && _bytes != null)
            {
                ArrayPool<byte>.Shared.Return(_bytes, true);
                _isBytesRented = false;
            }

            _bytes = value;
            _bytesLength = value?.Length ?? 0;
            _isBytesRented = false;
        }
    }

    public long DataLength { get; set; }

    public string CharSet { get; set; }

    [JsonIgnore]
    public Encoding Encoding { get; set; }

    public string ResourceBody { get; set; }

    public IPageHtmlDocuments HtmlDocument { get; set; }

    public double DownloadTime { get; set; }

    /// <summary>
    /// Takes over the rented array, with actualLength marking the valid bytes; the next SetBytes,
    /// Bytes assignment or Reset returns it, cleared, to the shared pool.
    /// </summary>
    public void SetBytes(byte[] rentedBytes, int actualLength)
    {
        if (_isBytesRented && _bytes != null)
            ArrayPool<byte>.Shared.Return(_bytes, true);

        _bytes = rentedBytes;
        _bytesLength = actualLength;
        _isBytesRented = true;
    }

    /// <summary>
    /// Same valid range as the Bytes getter, but without copying.
    /// </summary>
    public ReadOnlySpan<byte> GetBytesSpan()
    {
        return _bytes == null || _bytesLength <= 0
            ? ReadOnlySpan<byte>.Empty
            : _bytes.AsSpan(0, _bytesLength);
    }

    public int BytesLength => _bytesLength;

    public void Reset()
    {
        if (_isBytesRented && _bytes != null)
            ArrayPool<byte>.Shared.Return(_bytes, true);

        _bytes = null;
        _bytesLength = 0;
        _isBytesRented = false;
        DataLength = 0;
        CharSet = null;
        Encoding = null;
        ResourceBody = null;
        // Dispose errors are swallowed so the remaining fields are still cleared.
        try { HtmlDocument?.Dispose(); } catch { }
        HtmlDocument = null;
        DownloadTime = 0;
    }
}
