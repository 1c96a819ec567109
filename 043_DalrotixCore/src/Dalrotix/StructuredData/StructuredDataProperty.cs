/*
 * Holds one name/value pair of a structured-data object, together with report fields copied from
 * its owning object. Setting Error also stores its integer code, so ErrorCode always matches Error
 * or is null with it.
 */
using System;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Reports;

namespace Dalrotix.StructuredData
{
    internal class StructuredDataProperty
    {
        /// <summary>
        /// Backing field for Error. It is only changed through the Error setter.
        /// </summary>
        private ErrorType? _error;

        /// <summary>
        /// The integer form of _error, which ErrorCode exposes as read-only.
        /// </summary>
        private int? _errorCode;

        public long? UrlHash { get; set; }

        [ReportColumn("Schema Type", "Object", null, "Not Found", new ReportUrlScope[] { })]
        public string SchemaType { get; set; }

        [ReportColumn("Search Feature", "Object", null, "None", new ReportUrlScope[] { })]
        public string GoogleSearchFeature { get; set; }

        public string Key { get; set; }

        public string ObjectKey { get; set; }

        [ReportColumn("Name", "Field", null, "", new ReportUrlScope[] { })]
        public string Name { get; set; }

        [ReportColumn("Value", "Field", null, "", new ReportUrlScope[] { })]
        public object Value { get; set; }

        public VocabularyFormat Format { get; set; }

        public StructuredDataObject Object { get; set; }

        [ReportColumn("Error", "Field", null, "", new ReportUrlScope[] { })]
        public ErrorType? Error
        {
            get
            {
                return this._error;
            }
            set
            {
                this._error = value;
                if (value.HasValue)
                {
                    _errorCode = (int)value.GetValueOrDefault();
                }
                else
                {
                    _errorCode = null;
                }
            }
        }       

        [Ignore]
        public int? ErrorCode
        {
            get { return this._errorCode; }
        }

        /// <summary>
        /// Leaves every field unset, including Key.
        /// </summary>
        public StructuredDataProperty()
        {
        }

        /// <summary>
        /// This copies the owner's type, key and format as they are at creation.
        /// Validator.Calculate later rewrites SchemaType and Format from the object. Each property
        /// gets a fresh GUID as its Key.
        /// </summary>
        public StructuredDataProperty(StructuredDataObject object_)
        {
            SchemaType = object_.SchemaType;
            ObjectKey = object_.Key;
            Format = object_.Format;
            this.Key = Guid.NewGuid().ToString();
        }
    }
}
