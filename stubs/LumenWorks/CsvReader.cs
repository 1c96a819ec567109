// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader (the LumenWorks CSV reader, which no registry here serves),
// used by the URL-list extractor. Only the members the project calls; parsing is handed on to CsvHelper's CsvParser.
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public sealed class CsvReader : IDisposable
    {
        private readonly TextReader _reader;
        private readonly bool _hasHeaders;
        private readonly char _delimiter;
        private CsvParser _parser;
        private string[] _record = Array.Empty<string>();

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            _reader = reader;
            _hasHeaders = hasHeaders;
            _delimiter = delimiter;
        }

        /// <summary>Blank lines are passed over (set before the first read).</summary>
        public bool SkipEmptyLines { get; set; } = true;

        public int FieldCount => _record.Length;

        public string this[int field] => _record[field];

        public bool ReadNextRecord()
        {
            if (_parser == null)
            {
                _parser = new CsvParser(_reader, new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = _delimiter.ToString(),
                    HasHeaderRecord = _hasHeaders,
                    IgnoreBlankLines = SkipEmptyLines,
                    BadDataFound = null,
                });

                if (_hasHeaders && !_parser.Read())
                    return false;
            }

            if (!_parser.Read())
                return false;

            _record = _parser.Record ?? Array.Empty<string>();
            return true;
        }

        public void Dispose() => _parser?.Dispose();
    }
}
