/*
 * Holds a page's response HTML and rendered HTML for storage, and converts them between plain text
 * and Brotli- or BZip2-compressed strings. Compress fills empty fields from the parsed page
 * documents and compresses them. Decompress restores plain text, choosing the codec from the
 * stored flag and compression type, or on a server by looking for a doctype. Prettify reformats
 * whatever strings are currently held. Each method runs at most once per instance, guarded by its
 * own flag that is set in a finally block even after a failure.
 */
#nullable enable
using System;
using System.IO.Compression;
using System.Text.Json.Serialization;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Html;
using Dalrotix.Core.IO;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.Text;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.HtmlData
{
    // ReSharper disable once UnusedType.Global
    public sealed class Html
    {
        public long Id { get; set; }

        /// <summary>
        /// The hash is written to JSON as a string by the converter rather than as a number.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public string? RenderedHtml { get; set; }

        public string? ResponseHtml { get; set; }

        /// <summary>
        /// Decompress reads this flag to decide whether the strings pass through unchanged. It
        /// starts true until Compress or the server-side doctype check clears it.
        /// </summary>
        public bool IsNotCompressed { get; set; } = true;

        /// <summary>
        /// Compress never changes this. Decompress uses it only when IsNotCompressed is false, and
        /// any value other than Brotli selects BZip2.
        /// </summary>
        public CompressionType CompressionType { get; set; } = CompressionType.Brotli;

        public void Compress(ILogger logger, IPageHtmlDocuments pageHtmlDocuments, bool compressBoth, HtmlStorageFormat format,
            RepeatedEventLog? repeatedEvents = null)
        {
            // After one attempt, whether it succeeded or failed, later calls do nothing, so a
            // second call with a different compressBoth or format has no effect.
            if (_compressed)
            {
                return;
            }

            try
            {
                // Both branches produce a compressed string. The format chosen here must match the
                // one later passed to Decompress.
                var compressFunc = format == HtmlStorageFormat.BrotliUtf8
                    ? (Func<ReadOnlyMemory<char>, string?>)(memory => StringCompressor.ToBrotliUtf8(memory)!)
                    : memory => StringCompressor.ToBrotli(memory);

                // HOT PATH. CRITICAL: keeps memory, reduces GC.
                if (ResponseHtml.IsNullOrEmpty())
                {
                    // A field that already holds text is kept as it is. Only an empty field is
                    // filled from the page documents.
                    if (!pageHtmlDocuments.ResponseHtml.IsEmpty)
                    {
                        // Compresses the parsed document's source memory directly, not the string
                        // field.
                        ResponseHtml = compressFunc(pageHtmlDocuments.ResponseDocument.Document.Source.Memory);
                        IsNotCompressed = false;
                    }
                }


                if (compressBoth)
                {
                    // HOT PATH. CRITICAL: keeps memory, reduces GC, removes internal attrs in compression step.
                    if (RenderedHtml.IsNullOrEmpty())
                    {
                        if (!pageHtmlDocuments.RenderedHtml.IsEmpty)
                        {
                            // The extension removes internal attributes while it runs the compress
                            // function, so the stored rendered HTML lacks them.
                            RenderedHtml = pageHtmlDocuments.RenderedDocument.Document.Source.Memory.StripInternalAttributes(compressFunc);
                        }
                    }
                }
                else
                {
                    // When compressBoth is false, rendered HTML is dropped entirely rather than
                    // kept uncompressed.
                    RenderedHtml = null; // Clear rendered HTML since it is never being saved
                }

                // This is reached only when no exception occurred, so after a failure before any
                // field was replaced IsNotCompressed keeps its previous value.
                IsNotCompressed = false;
            }
            catch (Exception ex)
            {
                // Without a repeat log, RepeatedEventLog.None is used. ShouldLog decides whether
                // this occurrence is written.
                if (logger is not null && (repeatedEvents ?? RepeatedEventLog.None).ShouldLog(logger, CompressFailedTemplate, ex))
                {
                    logger.Warning(ex, CompressFailedTemplate);
                }
            }
            finally
            {
                _compressed = true;
            }
        }


        public void Prettify(ILogger logger)
        {
            if (_prettified)
            {
                return;
            }

            try
            {
                if (ResponseHtml.IsNotNullOrEmpty())
                {
                    ResponseHtml = HtmlFormatter.Format(ResponseHtml);
                }

                if (RenderedHtml.IsNotNullOrEmpty())
                {
                    RenderedHtml = HtmlFormatter.Format(RenderedHtml);
                }
            }
            catch (Exception ex)
            {
                // A formatting failure can leave ResponseHtml formatted while RenderedHtml is not.
                logger?.Error(ex, "Error Prettify HTML");
            }
            finally
            {
                _prettified = true;
            }
        }

        public void Decompress(ILogger logger, bool isServer, HtmlStorageFormat format)
        {
            if (_decompressed)
            {
                return;
            }

            try
            {
                if (isServer)
                {
                    // Example: "<!doctype html>…" matches at index 0, so it is treated as plain. A
                    // null ResponseHtml gives an empty span and -1, so it is treated as compressed
                    // and the codec is forced to Brotli.
                    IsNotCompressed = ResponseHtml.AsSpan().IndexOf(DocTypeChars, StringComparison.OrdinalIgnoreCase) > -1;

                    if (!IsNotCompressed)
                    {
                        CompressionType = CompressionType.Brotli;
                    }
                }

                if (IsNotCompressed)
                {
                    if (ResponseHtml.IsNotNullOrEmpty())
                    {
                        // The self-assignments leave plain text unchanged.
                        ResponseHtml = ResponseHtml;
                    }

                    if (RenderedHtml.IsNotNullOrEmpty())
                    {
                        RenderedHtml = RenderedHtml;
                    }
                }
                else if (CompressionType == CompressionType.Brotli)
                {
                    var decompressFunc = format == HtmlStorageFormat.BrotliUtf8
                        ? StringCompressor.FromBrotliUtf8
                        : (Func<string, string>)StringCompressor.FromBrotli;
                    if (ResponseHtml.IsNotNullOrEmpty())
                    {
                        ResponseHtml = decompressFunc(ResponseHtml!);
                    }

                    if (RenderedHtml.IsNotNullOrEmpty())
                    {
                        RenderedHtml = decompressFunc(RenderedHtml!);
                    }
                }
                else
                {
                    // Any compression type other than Brotli is decoded as BZip2.
                    if (ResponseHtml.IsNotNullOrEmpty())
                    {
                        ResponseHtml = StringCompressor.FromBZip2(ResponseHtml!);
                    }

                    if (RenderedHtml.IsNotNullOrEmpty())
                    {
                        RenderedHtml = StringCompressor.FromBZip2(RenderedHtml!);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the second field fails to decode, the first stays decompressed and the second
                // keeps its compressed text.
                logger?.Error(ex, "Error Decompressing HTML");
            }
            finally
            {
                _decompressed = true;
            }

            // Empty strings are normalised to null after every call, including one that failed or
            // returned early through the guard.
            if (ResponseHtml.IsNullOrEmpty())
            {
                ResponseHtml = null;
            }

            if (RenderedHtml.IsNullOrEmpty())
            {
                RenderedHtml = null;
            }
        }

        /// <summary>
        /// These one-shot guards are per instance and are never reset.
        /// </summary>
        private bool _prettified = false;
        private bool _compressed = false;
        private bool _decompressed = false;

        // ReSharper disable once ConvertToAutoProperty
        // ReSharper disable once InconsistentNaming
        private static char[] DocTypeChars { get; } = "<!DOCTYPE".ToCharArray();
        /// <summary>
        /// The same text serves as the key for ShouldLog and as the logged message.
        /// </summary>
        private const string CompressFailedTemplate = "Error Compressing HTML";
    }
}
