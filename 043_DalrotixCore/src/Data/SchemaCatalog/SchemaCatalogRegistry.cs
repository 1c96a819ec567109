/*
 * Builds a read-only catalog from JSON resources embedded in this assembly, all at construction.
 * Every top-level table file is loaded into a map keyed by its table name, then the required
 * databases list is read, then that list is checked against the loaded tables. Any inconsistency
 * throws, so a registry either fails to construct or holds a consistent catalog. After that,
 * lookups through TryGetColumn and GetTable match table names ordinally, so they are
 * case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common;
using Dalrotix.Core.Data.SqlParser;
using Dalrotix.Core.Data.SchemaCatalog.Models;

namespace Dalrotix.Core.Data.SchemaCatalog
{
    /// <summary>
    /// In-memory view of the bundled schema catalog (embedded JSON resources).
    /// <para>
    /// A table without a loaded schema file is treated as absent —
    /// <see cref="TryGetColumn"/> simply returns false.
    /// </para>
    /// </summary>
    public sealed class SchemaCatalogRegistry
    {
        /// <summary>
        /// Resource names are this prefix, a stem and the suffix. LoadDatabases builds its name
        /// from these same parts, and TryGetStem takes them apart.
        /// </summary>
        private const string ResourcePrefix = "Dalrotix.Core.Data.SchemaCatalog.";
        private const string ResourceSuffix = ".json";
        private const string SchemaStem = "_schema"; // the shared envelope, never itself a table
        private const string DatabasesStem = "databases"; // the nested database/connection list

        /// <summary>
        /// Shared by both deserialisations. Case-insensitive matching lets a JSON key differ in
        /// case from the mapped property name.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// One instance is shared by every GetTable miss, so callers get an empty map rather than
        /// null.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ColumnSchema> Empty =
            new Dictionary<string, ColumnSchema>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by the table name, which LoadTables requires to equal the resource stem. The
        /// ordinal comparer makes lookups case-sensitive.
        /// </summary>
        private readonly Dictionary<string, TableSchema> _tables;
        private readonly DatabaseList _databases;

        public SchemaCatalogRegistry()
        {
            // Tables must load before ValidateDatabases runs, because validation resolves each
            // database's schema links against _tables.
            _tables = LoadTables();
            _databases = LoadDatabases();
            ValidateDatabases();
        }

        /// <summary>
        /// Holds only tables that have a loaded schema file. Shadow or schema-less entries from
        /// databases.json do not appear.
        /// </summary>
        public IEnumerable<string> KnownTables => _tables.Keys;

        /// <summary>
        /// Which database/connection each table is persisted in (<c>databases.json</c>,
        /// itself embedded).
        /// </summary>
        public DatabaseList Databases => _databases;

        /// <summary>
        /// Looks up the table first and then the property within its columns. It is false if either
        /// is missing.
        /// </summary>
        public bool TryGetColumn(string table, string property, out ColumnSchema column)
        {
            if (_tables.TryGetValue(table, out TableSchema? tableSchema) && tableSchema.Columns.TryGetValue(property, out column))
            {
                return true;
            }

            // Null despite the non-nullable out type, so callers must test the return value before
            // using column.
            column = null!;
            return false;
        }

        public IReadOnlyDictionary<string, ColumnSchema> GetTable(string table)
            => _tables.TryGetValue(table, out TableSchema? tableSchema) ? tableSchema.Columns : Empty;

        private static Dictionary<string, TableSchema> LoadTables()
        {
            Dictionary<string, TableSchema> tables = new(StringComparer.Ordinal);
            Assembly assembly = typeof(SchemaCatalogRegistry).Assembly;

            // Walks every manifest resource. Anything outside the catalog prefix, without the
            // suffix, or nested deeper is rejected by TryGetStem.
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // For example, "Dalrotix.Core.Data.SchemaCatalog.Segments.segment.json" yields
                // "Segments.segment", which TryGetStem rejects.
                if (!TryGetStem(resourceName, out string stem)) continue;
                // Skip the shared envelope, the databases list, and the _-prefixed
                // type roots (e.g. _index).
                if (stem.Equals(SchemaStem, StringComparison.Ordinal)) continue;
                if (stem.Equals(DatabasesStem, StringComparison.Ordinal)) continue;
                // Any stem starting with an underscore is excluded, so no table name loaded here
                // can begin with '_'.
                if (stem.StartsWith('_')) continue;

                using Stream stream = assembly.GetManifestResourceStream(resourceName)
                    ?? throw new InvalidOperationException($"Embedded schema-catalog resource '{resourceName}' returned a null stream.");

                // Malformed JSON throws from Deserialize itself. A null result arises only when
                // the document is a literal null.
                TableSchema? schema = JsonSerializer.Deserialize<TableSchema>(stream, ReadOptions);
                if (schema is null)
                {
                    throw new InvalidOperationException($"Embedded schema-catalog resource '{resourceName}' deserialised to null.");
                }

                // Filename is authoritative; the in-file "table" field must match it.
                if (!schema.Table.Equals(stem, StringComparison.Ordinal))
                {
                    // The comparison is ordinal, so segment.json declaring "Segment" fails here.
                    throw new InvalidOperationException(
                        $"Schema-catalog filename stem '{stem}' must equal its 'table' field '{schema.Table}'.");
                }

                if (tables.ContainsKey(schema.Table))
                {
                    throw new InvalidOperationException($"Duplicate schema catalog for table '{schema.Table}' (resource '{resourceName}').");
                }

                tables[schema.Table] = schema;
            }

            return tables;
        }

        private static DatabaseList LoadDatabases()
        {
            Assembly assembly = typeof(SchemaCatalogRegistry).Assembly;
            // Unlike table files, this resource is required:
            // "Dalrotix.Core.Data.SchemaCatalog.databases.json".
            string resourceName = ResourcePrefix + DatabasesStem + ResourceSuffix;

            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Embedded schema-catalog databases list '{resourceName}' is missing.");

            // Unlike a table file, a literal null here is fatal, as is a missing resource.
            return JsonSerializer.Deserialize<DatabaseList>(stream, ReadOptions)
                ?? throw new InvalidOperationException($"Embedded schema-catalog databases list '{resourceName}' deserialised to null.");
        }

        private void ValidateDatabases()
        {
            // Each entry needs a name, and each table reference needs a table. Beyond that, the
            // rules depend on the shadow flag and the schema link.
            foreach (DatabaseInfo db in _databases.Databases)
            {
                if (string.IsNullOrWhiteSpace(db.Name))
                {
                    throw new InvalidOperationException("Every database in databases.json must have a 'name'.");
                }

                foreach (DatabaseTableRef tableRef in db.Tables)
                {
                    if (string.IsNullOrWhiteSpace(tableRef.Table))
                    {
                        throw new InvalidOperationException($"A table in database '{db.Name}' is missing its 'table' name.");
                    }

                    // Shadow entries skip every schema check, even when they carry a clrType.
                    if (tableRef.Shadow)
                    {
                        continue;
                    }

                    // A reference without a schema is allowed only when it has no clrType.
                    if (tableRef.Schema is null)
                    {
                        if (!string.IsNullOrWhiteSpace(tableRef.ClrType))
                        {
                            throw new InvalidOperationException(
                                $"Database '{db.Name}' table '{tableRef.Table}' declares a clrType but no 'schema' file; " +
                                "reflection-backed tables must link a column-schema file.");
                        }

                        continue;
                    }

                    // For example, "Segments/segment.json" gives "segment", which must equal
                    // tableRef.Table below.
                    string linkedStem = StemOf(tableRef.Schema);

                    // The lookup uses the declared table name, so a missing loaded file is
                    // reported before any stem mismatch.
                    if (!_tables.TryGetValue(tableRef.Table, out TableSchema? linked))
                    {
                        throw new InvalidOperationException(
                            $"Database '{db.Name}' references table '{tableRef.Table}' with schema '{tableRef.Schema}', " +
                            "but no such schema-catalog file was loaded.");
                    }

                    if (!linkedStem.Equals(tableRef.Table, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            $"Database '{db.Name}' table '{tableRef.Table}' links schema '{tableRef.Schema}', whose stem " +
                            $"'{linkedStem}' does not match the table name.");
                    }

                    if (!linked.Table.Equals(tableRef.Table, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            $"Schema file '{tableRef.Schema}' declares table '{linked.Table}', but database '{db.Name}' " +
                            $"references it as '{tableRef.Table}'.");
                    }
                }
            }
        }

        /// <summary>"Segments/segment.json" → "segment"; "queries.json" → "queries".</summary>
        private static string StemOf(string fileName)
        {
            // Strips any directory part after the last '/' or '\', then a trailing ".json" in any
            // case. For example, "Segments\segment.JSON" gives "segment", while "segment" stays
            // "segment".
            ReadOnlySpan<char> name = fileName.AsSpan();
            int slash = name.LastIndexOfAny('/', '\\');
            if (slash >= 0) name = name[(slash + 1)..];

            if (name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^ResourceSuffix.Length];
            }

            return name.ToString();
        }

        /// <summary>
        /// Derives the stem ("segment" from "Dalrotix.Core.Data.SchemaCatalog.segment.json"),
        /// or false for any resource that isn't a top-level table file (e.g. nested type files).
        /// </summary>
        private static bool TryGetStem(string resourceName, out string stem)
        {
            stem = string.Empty;

            // Both checks here are case-sensitive, unlike StemOf, so a resource ending ".JSON" is
            // not treated as a table file.
            if (!resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal)) return false;
            if (!resourceName.EndsWith(ResourceSuffix, StringComparison.Ordinal)) return false;

            // The prefix is 33 chars and the suffix 5.
            // "Dalrotix.Core.Data.SchemaCatalog.segment.json" is 45 chars, so this takes 7 chars,
            // "segment".
            stem = resourceName.Substring(ResourcePrefix.Length, resourceName.Length - ResourcePrefix.Length - ResourceSuffix.Length);

            // A stem that still contains a separator belongs to a nested resource, not a table file.
            return !stem.Contains('.', StringComparison.Ordinal);
        }
    }
}
