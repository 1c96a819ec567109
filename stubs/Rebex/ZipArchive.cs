// Stand-in for the ZIP part of the paid Rebex library (Rebex.IO, Rebex.IO.Compression: ZipArchive, FileSet and their
// enums), which the project uses to export, import and bundle audit files. Only the members the project calls; the
// work is handed on to System.IO.Compression. Entries are written as they are added, so a stream may be disposed
// right after AddFile, as the callers do.
using System.IO.Compression;
using System.IO.Enumeration;
using SysZipArchive = System.IO.Compression.ZipArchive;
using SysCompressionLevel = System.IO.Compression.CompressionLevel;

namespace Rebex.IO
{
    /// <summary>
    /// Hands the archive work to System.IO.Compression, keeping paths with forward slashes and no
    /// leading slash: an empty or new file opens in Create mode and a non-empty one in Update mode.
    /// FileSet matches its wildcards against file names only, at every depth. Save disposes the
    /// underlying archive, which writes it out; Close and Dispose do the same, so any call after
    /// the first does nothing. EncryptionAlgorithm, Options and the Close action are accepted but
    /// never read, and ProgressChanged fires once, at 100, when the archive is saved.
    /// </summary>
    public enum TraversalMode
    {
        Recursive,
        NonRecursive,
    }

    public enum ActionOnExistingFiles
    {
        ThrowException,
        OverwriteAll,
        SkipAll,
    }

    /// <summary>A file or directory found by a <see cref="FileSet"/>; Path is relative to the set's base path.</summary>
    public sealed class LocalItem
    {
        internal LocalItem(string fullPath, string path, bool isFile)
        {
            FullPath = fullPath;
            Path = path;
            IsFile = isFile;
        }

        public string FullPath { get; }
        public string Path { get; }
        public bool IsFile { get; }
        public bool IsDirectory => !IsFile;
    }

    /// <summary>Files under a base directory (at any depth) whose names match the included wildcards.</summary>
    public sealed class FileSet
    {
        private readonly string _basePath;
        private readonly List<string> _patterns = new();

        public FileSet(string basePath)
        {
            _basePath = basePath;
        }

        public void Include(string pattern) => _patterns.Add(pattern);

        public IEnumerable<LocalItem> GetLocalItems()
        {
            if (!Directory.Exists(_basePath))
                yield break;

            foreach (var file in Directory.EnumerateFiles(_basePath, "*", SearchOption.AllDirectories))
            {
                var name = System.IO.Path.GetFileName(file);
                if (_patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name)))
                {
                    var relative = System.IO.Path.GetRelativePath(_basePath, file).Replace('\\', '/');
                    yield return new LocalItem(file, relative, true);
                }
            }
        }
    }
}

namespace Rebex.IO.Compression
{
    public enum ArchiveOpenMode
    {
        OpenOrCreate,
        OpenExisting,
        CreateNew,
    }

    public enum ArchiveSaveAction
    {
        Auto,
        Sync,
        Always,
        Shrink,
    }

    public enum EncryptionAlgorithm
    {
        None,
        Zip20,
        Aes128,
        Aes192,
        Aes256,
    }

    public enum ChecksumVerificationMode
    {
        Full,
        None,
    }

    public sealed class ZipOptions
    {
        public int CompressorCount { get; set; } = 1;
        public ChecksumVerificationMode ChecksumVerificationMode { get; set; }
    }

    public class ZipException : Exception
    {
        public ZipException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public sealed class ZipProgressChangedEventArgs : EventArgs
    {
        public ZipProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }
    }

    /// <summary>An entry of the archive; Path starts with "/" and uses "/" between folders.</summary>
    public sealed class ZipItem
    {
        internal ZipItem(string path, bool isFile)
        {
            Path = path;
            IsFile = isFile;
        }

        public string Path { get; }
        public bool IsFile { get; }
        public bool IsDirectory => !IsFile;
    }

    public sealed class ZipItemCollection : IEnumerable<ZipItem>
    {
        private readonly List<ZipItem> _items;

        internal ZipItemCollection(List<ZipItem> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public IEnumerator<ZipItem> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ZipArchive : IDisposable
    {
        private SysZipArchive _archive;

        public ZipArchive(string path) : this(path, ArchiveOpenMode.OpenOrCreate)
        {
        }

        public ZipArchive(string path, ArchiveOpenMode mode)
        {
            try
            {
                if (mode == ArchiveOpenMode.OpenExisting)
                {
                    _archive = System.IO.Compression.ZipFile.OpenRead(path);
                }
                else
                {
                    var fileMode = mode == ArchiveOpenMode.CreateNew ? FileMode.CreateNew : FileMode.OpenOrCreate;
                    var stream = new FileStream(path, fileMode, FileAccess.ReadWrite);
                    _archive = new SysZipArchive(stream, stream.Length == 0 ? ZipArchiveMode.Create : ZipArchiveMode.Update);
                }
            }
            catch (InvalidDataException ex)
            {
                throw new ZipException($"'{path}' is not a valid ZIP archive.", ex);
            }
        }

        public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged;

        public ZipOptions Options { get; } = new();

        /// <summary>0 stores entries, 1-5 favours speed, 6-9 favours size; applies to files added afterwards.</summary>
        public int CompressionLevel { get; set; } = 6;

        public EncryptionAlgorithm EncryptionAlgorithm { get; set; }

        public void AddFile(string sourcePath, string archivePath)
        {
            using var stream = File.OpenRead(sourcePath);
            AddFile(stream, archivePath);
        }

        public void AddFile(Stream source, string archivePath)
        {
            var entry = _archive.CreateEntry(EntryName(archivePath), Level());
            using var target = entry.Open();
            source.CopyTo(target);
        }

        /// <summary>Lists the items matching "folder/*" (either separator): its direct children, or with Recursive every item below it.</summary>
        public ZipItemCollection GetItems(string pattern, TraversalMode mode)
        {
            var folder = EntryName(pattern.TrimEnd('*'));
            if (folder.Length > 0 && !folder.EndsWith('/'))
                folder += "/";

            var items = new List<ZipItem>();
            var seenDirectories = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in _archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/').TrimStart('/');
                if (!name.StartsWith(folder, StringComparison.Ordinal) || name.Length == folder.Length)
                    continue;

                var rest = name.Substring(folder.Length);
                var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var isFile = !name.EndsWith('/');
                for (var i = 0; i < parts.Length; i++)
                {
                    var last = i == parts.Length - 1;
                    if (mode == TraversalMode.NonRecursive && i > 0)
                        break;

                    var path = "/" + folder + string.Join('/', parts, 0, i + 1);
                    if (last && isFile)
                        items.Add(new ZipItem(path, true));
                    else if (seenDirectories.Add(path))
                        items.Add(new ZipItem(path, false));
                }
            }

            return new ZipItemCollection(items);
        }

        public void ExtractFile(string archivePath, string targetPath, ActionOnExistingFiles action)
        {
            var name = EntryName(archivePath);
            var entry = _archive.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').TrimStart('/') == name)
                        ?? throw new ZipException($"'{archivePath}' is not in the archive.", null);

            if (File.Exists(targetPath) && action == ActionOnExistingFiles.SkipAll)
                return;

            entry.ExtractToFile(targetPath, action == ActionOnExistingFiles.OverwriteAll);
        }

        /// <summary>Writes the archive to its file.</summary>
        public void Save()
        {
            if (_archive == null)
                return;

            _archive.Dispose();
            _archive = null;
            ProgressChanged?.Invoke(this, new ZipProgressChangedEventArgs(100));
        }

        public void Close(ArchiveSaveAction action) => Save();

        public void Dispose() => Save();

        private SysCompressionLevel Level() => CompressionLevel switch
        {
            <= 0 => SysCompressionLevel.NoCompression,
            <= 5 => SysCompressionLevel.Fastest,
            _ => SysCompressionLevel.SmallestSize,
        };

        private static string EntryName(string path) => path.Replace('\\', '/').TrimStart('/');
    }
}
