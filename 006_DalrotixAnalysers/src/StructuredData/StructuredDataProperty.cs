/*
 * Holds one structured-data property for reporting, with its object's schema type, key and format,
 * its name, value and error. The property's own key is kept as two ulong halves and only turned
 * into text when Key is first read.
 */
using System;
using System.Runtime.CompilerServices;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Analysers.StructuredData;

public sealed record StructuredDataProperty
{
    private ErrorType? _error;
    private int? _errorCode;
    private string? _key;
    /// <summary>
    /// Both halves zero means no key is held as halves.
    /// </summary>
    private ulong _keyHigh;
    private ulong _keyLow;
    public long? UrlHash { get; set; }
    public long? TemplateNumber { get; set; }

    [ReportColumn("Schema Type", "Object", null, "Not Found")]
    public string? SchemaType { get; set; }

    [ReportColumn("Search Feature", "Object", null, "None")]
    public string? GoogleSearchFeature { get; set; }

    public string? Key
    {
        get
        {
            // For example, halves 0 and 0 skip formatting and return the stored _key, which may be
            // null.
            if (_key == null && (_keyHigh | _keyLow) != 0)
            {
                _key = StructuredDataKey.Format(_keyHigh, _keyLow);
            }
            return _key;
        }
        set
        {
            // Zeroing the halves keeps a later read from overwriting the assigned value, including
            // an assigned null.
            _key = value;
            _keyHigh = 0;
            _keyLow = 0;
        }
    }

    public string? ObjectKey { get; set; }

    [ReportColumn("Name", "Field", null, "")]
    public string? Name { get; set; }

    [ReportColumn("Value", "Field", null, "")]
    public object? Value { get; set; }

    public VocabularyFormat Format { get; set; }
    public StructuredDataObject? Object { get; set; }

    [ReportColumn("Error", "Field", null, "")]
    public ErrorType? Error
    {
        get => _error;
        set
        {
            _error = value;
            // ErrorCode is kept in step here, so it is null exactly when Error is null.
            _errorCode = value.HasValue ? (int)value.Value : null;
        }
    }

    [MigrationIgnore]
    public int? ErrorCode => _errorCode;

    public StructuredDataProperty() { }

    public StructuredDataProperty(StructuredDataObject @object)
    {
        SchemaType = @object.SchemaType;
        ObjectKey = @object.Key;
        Format = @object.Format;

        // The key halves are filled here, but Key formats them only when it is read.
        StructuredDataKey.NewRandom(out _keyHigh, out _keyLow);
    }
}
