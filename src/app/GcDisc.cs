using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ScoobyReMasked;

/// <summary>GameCube disc image holding Scooby-Doo! Unmasked: the re-master's base game.
/// Reads a plain ISO as-is, or a CISO, where empty blocks are left out of the file and read back as zeros.
/// </summary>
internal sealed class GcDisc : IDisposable
{
    public const string WantedId = "G5DE78";   // Scooby-Doo! Unmasked (USA)

    private readonly Container disc;
    private readonly bool gameCube;
    public string GameId { get; }
    public string Title { get; }
    public int Revision { get; }
    /// <summary>Number of reads that ran past the end of the image file and were padded with zeros.</summary>
    public int Holes => disc.Holes;

    public static GcDisc Open(string path) => new(path);

    private GcDisc(string path)
    {
        disc = Container.Open(path);
        byte[] header = disc.Read(0, 0x440);
        GameId = Encoding.ASCII.GetString(header, 0, 6);
        Revision = header[7];
        Title = Encoding.ASCII.GetString(header, 0x20, 64).TrimEnd('\0', ' ');
        // Every GameCube disc has this word at 0x1C, whatever its game ID.
        gameCube = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0x1C, 4)) == 0xC2339F3Du;  // GameCube magic word
    }

    /// <summary>Reason this disc can't be used as the re-master's base game, or an empty string if it can.</summary>
    public string Problem()
    {
        if (!gameCube)
            return "That file is not a GameCube disc image (Wii, compressed .rvz/.nkit and other formats don't work: use a plain .iso or .ciso).";
        if (GameId != WantedId)
            return $"That is {GameId} ({Title}), not Scooby-Doo! Unmasked for the USA ({WantedId}).";
        return "";
    }

    /// <param name="outDir">Receives sys/ (boot.bin, bi2.bin, apploader.img, main.dol, fst.bin) and files/, the game's
    /// disc tree as listed in its file system table.
    /// progress(done,total,name) runs as each file is written; cancel stops a long extraction between files.
    /// </param>
    /// <returns>Number of files written under files/.</returns>
    public int Extract(string outDir, Action<int, int, string>? progress = null, CancellationToken cancel = default)
    {
        string sys = Path.Combine(outDir, "sys");
        string files = Path.Combine(outDir, "files");
        Directory.CreateDirectory(sys);
        Directory.CreateDirectory(files);
        byte[] header = disc.Read(0, 0x440);
        uint Word(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at, 4));
        // In the disc header, 0x420 holds the main.dol offset, 0x424 the fst offset and 0x428 the
        // fst size.
        uint dolOff = Word(header, 0x420), fstOff = Word(header, 0x424), fstSize = Word(header, 0x428);
        File.WriteAllBytes(Path.Combine(sys, "boot.bin"), header);
        File.WriteAllBytes(Path.Combine(sys, "bi2.bin"), disc.Read(0x440, 0x2000));
        byte[] aph = disc.Read(0x2440, 0x20);  // apploader header: code size at 0x14, trailer size at 0x18
        // The apploader is its 0x20-byte header, followed by code and trailer of the sizes read
        // from that header.
        File.WriteAllBytes(Path.Combine(sys, "apploader.img"), disc.Read(0x2440, 0x20 + (int)Word(aph, 0x14) + (int)Word(aph, 0x18)));
        byte[] dol = disc.Read(dolOff, 0x100);  // dol header: 7 text + 11 data section offsets, their sizes from 0x90
        long dolSize = 0;
        // The dol's length is the farthest end of any section. An unused section (offset 0, size
        // 0) adds nothing. Example: offset 0x100 + size 0x2000 gives 0x2100.
        for (int i = 0; i < 18; i++)
            dolSize = Math.Max(dolSize, (long)Word(dol, i * 4) + Word(dol, 0x90 + i * 4));
        File.WriteAllBytes(Path.Combine(sys, "main.dol"), disc.Read(dolOff, (int)dolSize));
        byte[] fst = disc.Read(fstOff, (int)fstSize);
        File.WriteAllBytes(Path.Combine(sys, "fst.bin"), fst);
        // The root entry's size field holds the entry count. The name table starts right after all
        // the 12-byte entries.
        int root = (int)Word(fst, 8);
        int strtab = root * 12;
        // The first byte of an entry is its directory flag, so only the low 24 bits give the name
        // offset.
        string Name(int i) { int at = strtab + ((int)Word(fst, i * 12) & 0xFFFFFF); int end = at; while (fst[end] != 0) end++; return Encoding.Latin1.GetString(fst, at, end - at); }
        int done = 0, total = 0;
        // Only entries with flag 0 are files, so directories are left out of the progress total.
        for (int i = 1; i < root; i++) if (fst[i * 12] == 0) total++;
        // fst is depth-first: a directory's entries are the indexes after it, up to the next one the stack pops off
        Stack<(int End, string Dir)> stack = new();
        stack.Push((root, files));
        // The trailing separator stops a sibling such as "files2" from passing the prefix check.
        string filesRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(files)) + Path.DirectorySeparatorChar;
        for (int i = 1; i < root; i++)
        {
            // Files written before a cancellation stay on disk.
            cancel.ThrowIfCancellationRequested();
            while (i >= stack.Peek().End)
                stack.Pop();
            string target = Path.GetFullPath(Path.Combine(stack.Peek().Dir, Name(i)));
            // Rejects names that would resolve outside files/, such as ".." parts or rooted paths.
            if (!target.StartsWith(filesRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The disc's file system table names a file outside its file tree.");
            if (fst[i * 12] != 0)
            {
                Directory.CreateDirectory(target);
                // For a directory, the size field is the index one past its last entry, and it
                // ends that directory's scope on the stack.
                stack.Push(((int)Word(fst, i * 12 + 8), target));
                continue;
            }
            long off = Word(fst, i * 12 + 4), size = Word(fst, i * 12 + 8);
            using (FileStream sf = File.Create(target))
            {
                // Copies in 4 MiB pieces, so large files never need one buffer of their full size.
                for (long at = 0; at < size; at += 4 << 20)
                    sf.Write(disc.Read(off + at, (int)Math.Min(4 << 20, size - at)));
            }
            done++;
            progress?.Invoke(done, total, Name(i));
        }
        return done;
    }

    public void Dispose() => disc.Dispose();

    private abstract class Container : IDisposable
    {
        protected readonly FileStream File;
        public int Holes;  // reads that ran past the end of the file and were padded with zeros
        protected abstract void ReadInto(long off, Span<byte> dst);

        protected Container(string path)
        {
            // A buffer size of 1 turns off FileStream buffering, because every read seeks to a new
            // place.
            File = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
        }

        public static Container Open(string path)
        {
            using FileStream s = System.IO.File.OpenRead(path);
            byte[] magic = new byte[4];
            s.ReadExactly(magic);
            // Only the four ASCII bytes "CISO" select the CISO reader. Anything else is read as a
            // plain ISO.
            return Encoding.ASCII.GetString(magic) == "CISO" ? new Ciso(path) : new Iso(path);
        }

        public byte[] Read(long off, int count)
        {
            byte[] b = new byte[count];
            ReadInto(off, b);
            return b;
        }

        /// <summary>Zero-padded file read: whatever lies past the end of the file comes back as zeros and counts as a
        /// hole (see <see cref="Holes"/>).
        /// </summary>
        protected void ReadFile(long fileOff, Span<byte> dst)
        {
            File.Seek(fileOff, SeekOrigin.Begin);
            int got = File.Read(dst);
            if (got < dst.Length)
            {
                Holes++;
                dst[got..].Clear();
            }
        }

        public void Dispose() => File.Dispose();
    }

    private sealed class Iso(string path) : Container(path)
    {
        protected override void ReadInto(long off, Span<byte> dst) => ReadFile(off, dst);
    }

    private sealed class Ciso : Container
    {
        private readonly long blockSize;
        private readonly int[] stored;  // disc block -> file block, -1 = empty block (reads back as zeros)

        public Ciso(string path) : base(path)
        {
            // The CISO header is 0x8000 bytes: magic, a little-endian block size at 4, then one
            // map byte per block from 8.
            byte[] head = new byte[0x8000];
            ReadFile(0, head);
            blockSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4, 4));
            // The block size must be a nonzero multiple of 0x8000. Zero would otherwise break the
            // division in ReadInto.
            if (blockSize < 0x8000 || blockSize % 0x8000 != 0)
                throw new InvalidDataException("Unsupported CISO block size.");
            stored = new int[0x8000 - 8];
            for (int i = 0, used = 0; i < stored.Length; i++)
                stored[i] = head[8 + i] == 1 ? used++ : -1;
        }

        protected override void ReadInto(long off, Span<byte> dst)
        {
            while (dst.Length > 0)
            {
                // Example: block size 0x200000 and off 0x300000 give block 1 and rel 0x100000, so
                // at most 0x100000 bytes come from this block.
                long block = Math.DivRem(off, blockSize, out long rel);
                int take = (int)Math.Min(dst.Length, blockSize - rel);
                // Blocks past the end of the map read as zeros, like empty blocks.
                int at = block < stored.Length ? stored[block] : -1;
                if (at < 0)
                    dst[..take].Clear();
                else
                    ReadFile(0x8000 + at * blockSize + rel, dst[..take]);
                off += take;
                dst = dst[take..];
            }
        }
    }
}
