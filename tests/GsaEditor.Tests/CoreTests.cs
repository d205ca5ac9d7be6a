/*
 * Checks the archive core without any UI. The Archive helper builds small archives, and most tests
 * write them with GsaWriter to a temp file or a stream and read them back with GsaReader,
 * comparing aliases, compression flags, offsets and payloads. Other tests cover the .idx index
 * writer and reader, the zlib helper against .NET's ZLibStream, and how the reader handles bad or
 * truncated input.
 */
using System.IO.Compression;
using System.Text;
using GsaEditor.Core.Compression;
using GsaEditor.Core.IO;
using GsaEditor.Core.Models;

namespace GsaEditor.Tests;

public class CoreTests
{
    private static GsaArchive Archive(GsaFormat format = GsaFormat.NARC, params string[] aliases)
    {
        var archive = new GsaArchive { Format = format };
        // With no aliases given, it falls back to two entries; only aliases ending in ".txt" are
        // compressed, so the default pair gives one packed and one plain entry.
        foreach (var alias in aliases.Length > 0 ? aliases : ["a/packed.txt", "b/plain.bin"])
        {
            var entry = new GsaEntry { Alias = alias };
            entry.SetData(Encoding.UTF8.GetBytes("payload of " + alias), compress: alias.EndsWith(".txt"));
            archive.Entries.Add(entry);
        }
        return archive;
    }

    /// <summary>
    /// Each call makes a fresh temp folder, so tests never share or overwrite each other's files.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("gsa-core-").FullName, name);

    [Fact]
    public void Write_and_read_by_path_round_trip_entries_and_offsets()
    {
        var archive = Archive();
        var path = TempFile("a.gsa");
        GsaWriter.Write(archive, path);

        var read = GsaReader.Read(path);

        Assert.Equal(GsaFormat.NARC, read.Format);
        Assert.Equal(["a/packed.txt", "b/plain.bin"], read.Entries.Select(e => e.Alias));
        Assert.Equal([true, false], read.Entries.Select(e => e.IsCompressed));
        // The written archive's own entries are compared with the read ones, so the writer must
        // have filled in DataOffset and CompressedLength on the entries it was given.
        Assert.Equal(archive.Entries.Select(e => e.DataOffset), read.Entries.Select(e => e.DataOffset));
        Assert.Equal(archive.Entries.Select(e => e.CompressedLength), read.Entries.Select(e => e.CompressedLength));
        Assert.Equal("payload of a/packed.txt", Encoding.UTF8.GetString(read.Entries[0].GetDecompressedData()));
        Assert.Equal("payload of b/plain.bin", Encoding.UTF8.GetString(read.Entries[1].GetDecompressedData()));
    }

    [Fact]
    public void Nard_archive_round_trips_through_a_stream_with_aligned_payloads()
    {
        var archive = Archive(GsaFormat.NARD);
        // Offsets padded to 16 are checked by the modulo assertion below; the size padding of 4
        // only has to survive the round trip.
        archive.OffsetPadding = 16;
        archive.SizePadding = 4;
        using var stream = new MemoryStream();
        GsaWriter.Write(archive, stream);
        stream.Position = 0;

        var read = GsaReader.Read(stream);

        Assert.Equal((GsaFormat.NARD, 16, 4), (read.Format, read.OffsetPadding, read.SizePadding));
        Assert.All(read.Entries, e => Assert.Equal(0, e.DataOffset % 16));
        Assert.Equal(archive.Entries.Select(e => e.DataOffset), read.Entries.Select(e => e.DataOffset));
        Assert.Equal("payload of b/plain.bin", Encoding.UTF8.GetString(read.Entries[1].GetDecompressedData()));
    }

    [Fact]
    public void Write_refuses_an_alias_the_reader_would_take_as_the_end_and_leaves_the_file_as_it_was()
    {
        var path = TempFile("a.gsa");
        GsaWriter.Write(Archive(), path);
        var archive = Archive();
        // A default GsaEntry is put first. The write must throw before it touches the existing
        // file, and the read that follows shows the old two entries are still there.
        archive.Entries.Insert(0, new GsaEntry());

        Assert.Throws<InvalidDataException>(() => GsaWriter.Write(archive, path));

        Assert.Equal(["a/packed.txt", "b/plain.bin"], GsaReader.Read(path).Entries.Select(e => e.Alias));
    }

    [Fact]
    public void Index_write_and_read_describe_each_entry_but_bootstrap()
    {
        var archive = Archive(GsaFormat.NARC, "a/packed.txt", "Bootstrap.TXT", "b/plain.bin");
        // Writing to a throwaway stream fills in each entry's DataOffset and lengths, which the
        // index then records.
        GsaWriter.Write(archive, new MemoryStream());
        var idx = TempFile("a.idx");

        GsaIndexWriter.Write(archive, idx);
        var index = GsaIndexReader.Read(idx);

        // "Bootstrap.TXT" is left out of the index despite its casing, so the index has two rows
        // for three entries.
        Assert.Equal(["a/packed.txt", "b/plain.bin"], index.Select(i => i.Id));
        var packed = archive.Entries[0];
        Assert.Equal((1, packed.OriginalLength, packed.CompressedLength, packed.DataOffset),
            (index[0].Method, index[0].Length, index[0].CompressedLength, index[0].Offset));
        // The second index row describes the third archive entry, because the bootstrap entry was
        // skipped.
        Assert.Equal((0, archive.Entries[2].DataOffset), (index[1].Method, index[1].Offset));
    }

    [Fact]
    public void Index_reader_reads_any_other_method_as_raw_and_bad_numbers_as_zero()
    {
        var idx = TempFile("hand.idx");
        // "ZLIB" in upper case still reads as method 1, "Lzma" falls back to 0 (raw), and the
        // non-numeric Len reads as 0.
        File.WriteAllText(idx, "<Version=1.0>\n<Index=\n\t<Entry=\n\t\t<ID=\"x\">\n\t\t<Len=abc>\n\t\t<Method=\"ZLIB\">\n\t>\n" +
                               "\t<Entry=\n\t\t<ID=\"y\">\n\t\t<Offset=12>\n\t\t<Method=\"Lzma\">\n\t>\n>\n");

        var index = GsaIndexReader.Read(idx);

        Assert.Equal(("x", 1, 0u), (index[0].Id, index[0].Method, index[0].Length));
        Assert.Equal(("y", 0, 12L), (index[1].Id, index[1].Method, index[1].Offset));
    }

    [Fact]
    public void Zlib_compress_writes_a_standard_stream_that_decompresses_back()
    {
        // 50 copies of the same word compress well, so the packed result is shorter than the
        // input.
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("Wikipedia ", 50)));

        var packed = ZlibHelper.Compress(data);

        // The stream must start with a standard zlib header.
        Assert.Equal(new byte[] { 0x78, 0x9C }, packed[..2]);
        Assert.True(packed.Length < data.Length);
        Assert.Equal(data, ZlibHelper.Decompress(packed, (uint)data.Length));
        // A standard zlib reader checks the Adler-32 footer too.
        using var reader = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        var copy = new MemoryStream();
        reader.CopyTo(copy);
        Assert.Equal(data, copy.ToArray());
        // The Adler-32 of empty input is 1, stored big-endian in the last four bytes.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, ZlibHelper.Compress([])[^4..]);
    }

    [Fact]
    public void Read_rejects_unknown_magic_and_decompress_rejects_data_without_header()
    {
        Assert.Throws<InvalidDataException>(() => GsaReader.Read(new MemoryStream(Encoding.ASCII.GetBytes("ZIP!...."))));
        // A single byte is too short to hold the two-byte zlib header.
        Assert.Throws<InvalidDataException>(() => ZlibHelper.Decompress([0x78], 1));
    }

    [Fact]
    public void Read_keeps_the_entries_before_damage_or_an_out_of_range_alias_length()
    {
        var stream = new MemoryStream();
        GsaWriter.Write(Archive(), stream);
        var bytes = stream.ToArray();

        // Cutting off the last 10 bytes damages the second entry, so only the first one is kept.
        var truncated = GsaReader.Read(new MemoryStream(bytes[..^10]));
        Assert.Equal(["a/packed.txt"], truncated.Entries.Select(e => e.Alias));

        // The second entry's alias length follows the first payload; 512 is past the 511 limit.
        var first = truncated.Entries[0];
        BitConverter.GetBytes(512u).CopyTo(bytes, (int)(first.DataOffset + first.CompressedLength));
        // 600 zero bytes are appended so a 512-byte alias could be read in full. The entry is
        // therefore rejected by the length limit, not by running out of data.
        Assert.Equal(["a/packed.txt"], GsaReader.Read(new MemoryStream([.. bytes, .. new byte[600]])).Entries.Select(e => e.Alias));
    }
}
