using System.Buffers.Binary;
using System.Text;

namespace Quabelio.Engines.Email;

/// <summary>
/// The file layout the classic message format stores itself in - a small table-of-contents file
/// system within the file, holding named streams the way folders hold files.
///
/// Reading the streams is enough for the part this product uses: the ordinary message keeps its
/// text, its participants, its recipients and its dates as named streams inside.
///
/// A stream's contents are found through the table that points at its first block; small parts
/// of a file live in a packed area of their own whose blocks are in turn found through a second
/// table.
/// </summary>
internal sealed class CompoundFile
{
    private const ulong Signature = 0xE11AB1A1E011CFD0UL;
    private const uint FatSector = 0xFFFFFFFD;
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSector = 0xFFFFFFFF;
    private const uint NoStream = 0xFFFFFFFF;

    private readonly byte[] _file;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly List<Entry> _entries;
    private readonly byte[] _miniStream;

    public CompoundFile(byte[] file)
    {
        _file = file;
        if (file.Length < 512 || BinaryPrimitives.ReadUInt64LittleEndian(file) != Signature)
            throw new InvalidDataException("it is not an Outlook message file (the compound-file signature is missing).");

        var sectorPower = U16(30);
        var miniSectorPower = U16(32);
        if (sectorPower is not (9 or 12) || miniSectorPower != 6)
            throw new InvalidDataException("its internal layout is not one Outlook writes.");

        _sectorSize = 1 << sectorPower;
        _miniSectorSize = 1 << miniSectorPower;
        _miniCutoff = U32(56);

        var fatSectors = U32(44);
        var firstDirectory = U32(48);
        var firstMiniFat = U32(60);
        var miniFatSectors = U32(64);
        var firstDifat = U32(68);
        var difatSectors = U32(72);

        // Each count is capped at the number of blocks the file could hold plus one, so a forged
        // header cannot make the table loops below run far past the file.
        if (fatSectors > file.Length / _sectorSize + 1 || miniFatSectors > file.Length / _sectorSize + 1 || difatSectors > file.Length / _sectorSize + 1)
            throw new InvalidDataException("its internal tables claim to be larger than the file.");

        // The list of where the table's own blocks are lives in the header, with more in further
        // blocks if the lot does not fit.
        var difat = new List<uint>();
        // The header holds at most 109 table-block locations, four bytes each, starting at byte
        // 76.
        for (var i = 0; i < 109 && difat.Count < fatSectors; i++)
            difat.Add(U32(76 + i * 4));
        var block = firstDifat;
        for (var i = 0; i < difatSectors && difat.Count < fatSectors && block < FatSector; i++)
        {
            var offset = Offset(block);
            // The last four bytes of each further list block point to the next such block, so each
            // holds one entry fewer than fits. With 512-byte blocks that is 127 entries.
            var perBlock = _sectorSize / 4 - 1;
            for (var j = 0; j < perBlock && difat.Count < fatSectors; j++)
                difat.Add(U32(offset + j * 4));
            block = U32(offset + perBlock * 4);
        }

        // Each table block holds one four-byte entry per block of the file. With 512-byte blocks
        // one table block covers 128 blocks.
        _fat = new uint[difat.Count * (_sectorSize / 4)];
        for (var i = 0; i < difat.Count; i++)
        {
            var offset = Offset(difat[i]);
            for (var j = 0; j < _sectorSize / 4; j++)
                _fat[i * (_sectorSize / 4) + j] = U32(offset + j * 4);
        }

        // The second table's chain is read only as far as the sector count in the header says.
        var miniFatBytes = firstMiniFat < FatSector ? ReadChain(firstMiniFat, (long)miniFatSectors * _sectorSize) : Array.Empty<byte>();
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (var i = 0; i < _miniFat.Length; i++)
            _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(i * 4));

        // The directory has no recorded size, so it is read until its chain ends.
        var directoryBytes = ReadChain(firstDirectory, long.MaxValue);
        _entries = new List<Entry>();
        // Directory entries are 128 bytes each, and an entry's id is its position in this list.
        for (var offset = 0; offset + 128 <= directoryBytes.Length; offset += 128)
        {
            var id = offset / 128;
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(directoryBytes.AsSpan(offset + 64));
            // The stored length is in bytes and counts the closing null character, hence the minus
            // two. 64 bytes allows at most 31 characters plus the null.
            var name = nameLength is >= 2 and <= 64
                ? Encoding.Unicode.GetString(directoryBytes, offset, nameLength - 2)
                : string.Empty;
            // Files with 512-byte blocks use only the low four bytes of the size field.
            var size = sectorPower == 9
                ? BinaryPrimitives.ReadUInt32LittleEndian(directoryBytes.AsSpan(offset + 120))
                : (long)BinaryPrimitives.ReadUInt64LittleEndian(directoryBytes.AsSpan(offset + 120));
            _entries.Add(new Entry(
                id,
                name,
                directoryBytes[offset + 66],
                BinaryPrimitives.ReadUInt32LittleEndian(directoryBytes.AsSpan(offset + 68)),
                BinaryPrimitives.ReadUInt32LittleEndian(directoryBytes.AsSpan(offset + 72)),
                BinaryPrimitives.ReadUInt32LittleEndian(directoryBytes.AsSpan(offset + 76)),
                BinaryPrimitives.ReadUInt32LittleEndian(directoryBytes.AsSpan(offset + 116)),
                size));
        }

        // Entry 0 must be the root storage (type 5). The rest of the class indexes it without
        // checking again.
        if (_entries.Count == 0 || _entries[0].Type != 5)
            throw new InvalidDataException("its table of contents is missing.");

        var root = _entries[0];
        // The root's chain holds the packed area that small streams are read from through the
        // second table.
        _miniStream = root.Start < FatSector ? ReadChain(root.Start, root.Size) : Array.Empty<byte>();
    }

    /// <summary>The root storage - the one that holds everything else.</summary>
    public Entry Root => _entries[0];

    /// <summary>All of a storage's contents, flattened.</summary>
    public List<Entry> Children(Entry storage)
    {
        var found = new List<Entry>();
        var visited = new HashSet<uint>();
        var stack = new Stack<uint>();
        stack.Push(storage.Child);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            // Left, right and child links form a tree, but the set of visited ids stops a damaged
            // file that links in a loop from repeating entries or never ending.
            if (id == NoStream || id >= _entries.Count || !visited.Add(id)) continue;
            var entry = _entries[(int)id];
            found.Add(entry);
            stack.Push(entry.Left);
            stack.Push(entry.Right);
        }
        return found;
    }

    /// <summary>A stream's contents.</summary>
    public byte[] Read(Entry stream)
    {
        if (!stream.IsStream) throw new InvalidOperationException("Only streams have contents.");
        if (stream.Size == 0) return Array.Empty<byte>();
        // A size above twice the file's length cannot be real, so it is refused before any
        // reading.
        if (stream.Size > _file.Length * 2L) throw new InvalidDataException("a part claims to be larger than the whole file.");
        // Streams smaller than the cutoff from the header live in the packed area, and the rest
        // live in ordinary blocks.
        return stream.Size >= _miniCutoff
            ? ReadChain(stream.Start, stream.Size)
            : ReadMiniChain(stream.Start, stream.Size);
    }

    private byte[] ReadChain(uint start, long size)
    {
        using var buffer = new MemoryStream();
        var sector = start;
        var guard = 0;
        while (sector != EndOfChain && buffer.Length < size)
        {
            // The guard allows no more steps than the file has blocks, so a chain that loops back
            // on itself throws instead of running forever.
            if (guard++ > _file.Length / _sectorSize + 2 || sector >= _fat.Length && sector != EndOfChain || sector == FreeSector)
                throw new InvalidDataException("one of its internal chains is broken.");
            var offset = Offset(sector);
            // The last block may be read only partly: the amount is limited to what the size still
            // needs and to what is left of the file.
            var take = (int)Math.Min(_sectorSize, Math.Min(size - buffer.Length, _file.Length - offset));
            buffer.Write(_file, offset, take);
            sector = _fat[sector];
        }
        return buffer.ToArray();
    }

    private byte[] ReadMiniChain(uint start, long size)
    {
        using var buffer = new MemoryStream();
        var sector = start;
        var guard = 0;
        while (sector != EndOfChain && buffer.Length < size)
        {
            // Packed blocks are counted from the start of the packed area, not the file. With
            // 64-byte blocks, block 3 starts at byte 192.
            var offset = sector * (long)_miniSectorSize;
            if (guard++ > _miniStream.Length / _miniSectorSize + 2 || sector >= _miniFat.Length || offset + _miniSectorSize > _miniStream.Length)
                throw new InvalidDataException("one of its internal chains is broken.");
            var take = (int)Math.Min(_miniSectorSize, size - buffer.Length);
            buffer.Write(_miniStream, (int)offset, take);
            sector = _miniFat[sector];
        }
        return buffer.ToArray();
    }

    private int Offset(uint sector)
    {
        // Block numbering starts after the 512-byte header area, so block 0 begins at byte 512
        // when blocks are 512 bytes long.
        var offset = (sector + 1L) * _sectorSize;
        if (offset + _sectorSize > _file.Length && offset >= _file.Length)
            throw new InvalidDataException("it is damaged or cut short.");
        return (int)offset;
    }

    private ushort U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(_file.AsSpan(at));
    private uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(_file.AsSpan(at));

    /// <summary>One entry of the table of contents - a storage, holding others, or a stream, holding contents.</summary>
    public sealed record Entry(int Id, string Name, int Type, uint Left, uint Right, uint Child, uint Start, long Size)
    {
        /// <summary>True for a storage - which holds other entries rather than contents.</summary>
        public bool IsStorage => Type is 1 or 5;

        /// <summary>True for a stream - the entries whose contents are read.</summary>
        public bool IsStream => Type == 2;
    }
}
