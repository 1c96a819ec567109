using System.Text;
using System.Text.Json;

/// <summary>
/// Reads Electron ASAR archives in-process (no native dependencies).
/// The ASAR format is: 4-byte header size → JSON header → concatenated file data.
/// </summary>
public class AsarReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly JsonDocument _header;
    private readonly long _baseOffset;

    public AsarReader(string asarPath)
    {
        _stream = File.OpenRead(asarPath);

        // ASAR format: Pickle with 4 x uint32 header values.
        using var reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
        uint sizePickleSize = reader.ReadUInt32();   // always 4
        uint _ = reader.ReadUInt32();                 // total size of all pickles
        uint headerPickleSize = reader.ReadUInt32();  // total size of JSON pickle
        uint headerStringSize = reader.ReadUInt32();  // length of the JSON string

        if (headerStringSize > _stream.Length - _stream.Position)
            throw new InvalidDataException("ASAR header length exceeds the archive size.");

        byte[] jsonBytes = reader.ReadBytes((int)headerStringSize);
        string headerJson = Encoding.UTF8.GetString(jsonBytes);
        _header = JsonDocument.Parse(headerJson);

        // Base offset for file data: the 8-byte size pickle plus the header pickle (its 4-byte size field and padded payload).
        _baseOffset = 4 + RoundUp(sizePickleSize, 4) + 4 + RoundUp(headerPickleSize, 4);
    }

    /// <summary>Resolves a relative path within the archive to {dataOffset, dataSize}.</summary>
    public (long Offset, int Size) GetFileLocation(string filePath)
    {
        var parts = filePath.Split(['/', '\\']);
        var node = _header.RootElement.GetProperty("files");

        foreach (var part in parts)
        {
            // A missing name, or an empty segment from a leading or doubled slash, throws
            // KeyNotFoundException.
            node = node.GetProperty(part);
            if (node.TryGetProperty("files", out _))
                node = node.GetProperty("files"); // descend into directory entry
        }

        // The offset is stored as a JSON string, while size is a number; an entry without an
        // offset throws here.
        string offsetStr = node.GetProperty("offset").GetString()!;
        int size = node.GetProperty("size").GetInt32();
        // The entry offset is relative to the data start, e.g. base 1000 plus "100" gives 1100.
        return (_baseOffset + long.Parse(offsetStr, System.Globalization.CultureInfo.InvariantCulture), size);
    }

    public byte[] ReadFile(string filePath)
    {
        var (offset, size) = GetFileLocation(filePath);
        // Comparing size against Length - offset, rather than offset + size against Length, keeps
        // the bounds check from overflowing.
        if (offset < 0 || size < 0 || offset > _stream.Length || size > _stream.Length - offset)
            throw new InvalidDataException("ASAR entry lies outside the archive.");
        var data = new byte[size];
        // Seek and read share one stream position, so calls must not overlap.
        _stream.Seek(offset, SeekOrigin.Begin);
        _stream.ReadExactly(data, 0, size);
        return data;
    }

    public string ReadFileAsText(string filePath)
        => Encoding.UTF8.GetString(ReadFile(filePath));

    /// <summary>
    /// Alignment must be a power of two, e.g. 5 rounds to 8 and 4 stays 4.
    /// </summary>
    private static uint RoundUp(uint value, uint alignment)
        => (value + alignment - 1) & ~(alignment - 1);

    public void Dispose()
    {
        _header.Dispose();
        _stream.Dispose();
    }
}
