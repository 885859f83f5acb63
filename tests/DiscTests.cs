/*
 * Builds a tiny GameCube image in memory, can pack it as a CISO, writes it to a fresh temporary
 * folder and runs the program's --extract mode on it as a child process. Tests check the exit
 * code, the end of extract.log and the extracted files against byte ranges of the source image.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace ScoobyReMasked.Tests;

/// <summary>Makes a small GameCube image: header, bi2, apploader, dol and an fst listing files/sub/b.bin and
/// files/NAME, their data after two empty 32 KiB blocks that a CISO leaves out.</summary>
static class DiscImage
{
    public static byte[] Make(string id = "G5DE78", string name = "a.txt", uint magic = 0xC2339F3D)
    {
        // 0x20000 bytes is four 32 KiB blocks: headers in the first, two blocks of zeros, then the
        // file data from 0x18000.
        var d = new byte[0x20000];
        Encoding.ASCII.GetBytes(id + "\0\x01").CopyTo(d, 0);
        Put(d, 0x1C, magic);
        Encoding.ASCII.GetBytes("Scooby-Doo! Unmasked").CopyTo(d, 0x20);
        Put(d, 0x420, 0x3000, 0x4000, 0x100);      // dol, fst, fst size
        d[0x440] = 0xB2;                            // bi2
        Put(d, 0x2454, 0x40, 0x10);                 // apploader code and trailer sizes
        Put(d, 0x3000, 0x100);                      // dol text0 at 0x100,
        Put(d, 0x3090, 0x40);                       // 0x40 bytes long
        Put(d, 0x4000, 0x01000000, 0, 4,            // root: 3 entries follow
            0x01000001, 0, 3,                       // sub/
            0x00000005, 0x18000, 5000,              // sub/b.bin
            0x0000000B, 0x1A000, 300);              // NAME
        // The string table starts after the four 12-byte entries, at 0x4000 + 48 = 0x4030; sub
        // sits at offset 1, b.bin at 5 and NAME at 11 (0xB), matching the entries above.
        Encoding.ASCII.GetBytes("\0sub\0b.bin\0" + name + "\0").CopyTo(d, 0x4030);
        for (int i = 0; i < 5000; i++)
            d[0x18000 + i] = (byte)(i * 7);
        Encoding.ASCII.GetBytes(new string('S', 300)).CopyTo(d, 0x1A000);
        return d;
    }

    /// <summary>
    /// Writes the words big-endian one after another: (at += 4) - 4 yields the current offset and
    /// moves on, so Put(d, 0x420, 0x3000, 0x4000, 0x100) fills 0x420, 0x424 and 0x428.
    /// </summary>
    static void Put(byte[] d, int at, params uint[] words)
    {
        foreach (uint w in words)
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan((at += 4) - 4), w);
    }

    public static byte[] Ciso(byte[] iso)
    {
        // The header is one 32 KiB block: the tag, the block size as a little-endian word at 4,
        // and from byte 8 one flag byte per block.
        var head = new byte[0x8000];
        Encoding.ASCII.GetBytes("CISO").CopyTo(head, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), 0x8000);
        var stored = new List<byte>();
        // All-zero blocks get flag 0 and no data; for Make's image blocks 1 and 2 are dropped,
        // giving 0x8000 + 2 * 0x8000 bytes, less than the 0x20000 input.
        for (int b = 0; b * 0x8000 < iso.Length; b++)
            if (iso.Skip(b * 0x8000).Take(0x8000).Any(x => x != 0))
            {
                head[8 + b] = 1;
                stored.AddRange(iso.Skip(b * 0x8000).Take(0x8000));
            }
        return [.. head, .. stored];
    }

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public static int Run(string args)
    {
        using var p = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, args) { UseShellExecute = false })!;
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>Runs the background mode on the image, written as NAME in a new folder; returns its exit code and log.</summary>
    public static (int Code, string Out, string Log) Extract(byte[] image, string name = "disc.iso")
    {
        string dir = Temp(), disc = Path.Combine(dir, name), output = Path.Combine(dir, "out");
        File.WriteAllBytes(disc, image);
        int code = Run($"--extract \"{disc}\" \"{output}\"");
        // The log is read from the output folder even when the run fails, so every case here needs
        // the program to write it.
        return (code, output, File.ReadAllText(Path.Combine(output, "extract.log")).Trim());
    }
}

public class DiscTests
{
    static void AssertFileTree(byte[] image, string output)
    {
        Assert.Equal(image.Skip(0x18000).Take(5000), File.ReadAllBytes(Path.Combine(output, "files", "sub", "b.bin")));
        Assert.Equal(image.Skip(0x1A000).Take(300), File.ReadAllBytes(Path.Combine(output, "files", "a.txt")));
    }

    [Fact]
    public void ExtractWritesSysAndTheFileTree()
    {
        byte[] image = DiscImage.Make();
        var (code, output, log) = DiscImage.Extract(image);
        Assert.Equal(0, code);
        Assert.EndsWith("extracted 2 files, holes 0", log);
        // Sizes follow from Make: boot.bin ends at bi2's 0x440, bi2 runs to 0x2440, the apploader
        // is 0x20 header + 0x40 code + 0x10 trailer, and main.dol is its 0x100 header plus text0
        // up to 0x140.
        foreach (var (name, size) in new[] { ("boot.bin", 0x440), ("bi2.bin", 0x2000), ("apploader.img", 0x70), ("main.dol", 0x140), ("fst.bin", 0x100) })
            Assert.Equal(size, new FileInfo(Path.Combine(output, "sys", name)).Length);
        AssertFileTree(image, output);
    }

    [Fact]
    public void CisoExtractsTheSameFiles()
    {
        byte[] image = DiscImage.Make(), ciso = DiscImage.Ciso(image);
        Assert.True(ciso.Length < image.Length);
        var (code, output, _) = DiscImage.Extract(ciso, "disc.ciso");
        Assert.Equal(0, code);
        AssertFileTree(image, output);
    }

    [Fact]
    public void ImageCutShortCountsHoles()
    {
        // Cutting at 0x18800 keeps 0x800 of b.bin's 5000 bytes and none of NAME, which gives two
        // holes and exit code 2.
        var (code, _, log) = DiscImage.Extract(DiscImage.Make().Take(0x18800).ToArray());
        Assert.Equal(2, code);
        Assert.EndsWith("extracted 2 files, holes 2", log);
    }

    [Theory]
    [InlineData("GALE01", 0xC2339F3D, "That is GALE01 (Scooby-Doo! Unmasked), not Scooby-Doo! Unmasked for the USA (G5DE78).")]
    [InlineData("G5DE78", 0u, "That file is not a GameCube disc image")]
    public void OtherDiscsAreRefused(string id, uint magic, string problem)
    {
        var (code, output, log) = DiscImage.Extract(DiscImage.Make(id, magic: magic));
        Assert.Equal(3, code);
        Assert.Contains(problem, log);
        Assert.False(Directory.Exists(Path.Combine(output, "files")));
    }

    [Fact]
    public void EntryOutsideTheFileTreeIsRefused()
    {
        // An entry named .. would resolve above the files folder, and extraction stops with exit
        // code 1.
        var (code, _, log) = DiscImage.Extract(DiscImage.Make(name: ".."));
        Assert.Equal(1, code);
        Assert.Contains("ERROR System.IO.InvalidDataException", log);
    }
}
