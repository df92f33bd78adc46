/*
 * Checks SubtitleConverter's static parse, convert and save methods for the SRT, LRC and VasSrt
 * formats. It uses one SRT text and a two-item list built in code. Only SRT can be parsed; the
 * other two formats can only be written.
 */
using SubtitleConverter.Converter;
using SubtitleConverter.Model;
using Converter = SubtitleConverter.SubtitleConverter;

namespace Engine.Tests;

public class SubtitleConverterTests
{
    /// <summary>
    /// Two blocks. The first has two text lines, and the second starts past one minute, which tests
    /// the minutes field of the timestamps.
    /// </summary>
    private const string Srt = "1\n00:00:00,240 --> 00:00:03,900\nWhat is your name?\nSecond line\n\n2\n00:01:05,000 --> 00:01:06,500\nBob\n";

    /// <summary>
    /// The indexes 7 and 8 differ from the 1 and 2 that the SRT output expects, so the converter
    /// numbers blocks by position. The second start, 1:05.456, shows how each format cuts
    /// milliseconds.
    /// </summary>
    private static List<SubtitleItem> Items() =>
    [
        new() { Index = 7, Start = TimeSpan.FromMilliseconds(240), End = TimeSpan.FromMilliseconds(3900), Text = ["What is your name?", "Second line"] },
        new() { Index = 8, Start = new TimeSpan(0, 0, 1, 5, 456), End = new TimeSpan(0, 0, 1, 6), Text = ["Bob"] },
    ];

    [Fact]
    public void ParserByString_reads_blocks_times_and_lines()
    {
        // The text is given CRLF line breaks to check that they parse the same as bare LF.
        var items = Converter.ParserByString<SrtSubttile>(Srt.Replace("\n", "\r\n"));
        Assert.Equal(2, items.Count);
        Assert.Equal(1, items[0].Index);
        Assert.Equal(TimeSpan.FromMilliseconds(240), items[0].Start);
        Assert.Equal(TimeSpan.FromMilliseconds(3900), items[0].End);
        Assert.Equal(["What is your name?", "Second line"], items[0].Text);
        Assert.Equal(new TimeSpan(0, 0, 1, 6, 500), items[1].End);
    }

    [Fact]
    public void Parser_reads_a_file_and_rejects_a_bad_index_line()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, Srt);
        Assert.Equal(["Bob"], Converter.Parser<SrtSubttile>(path)[1].Text);
        // A non-numeric index line must make parsing fail with a FormatException.
        File.WriteAllText(path, "x\n00:00:00,240 --> 00:00:03,900\nHi\n");
        Assert.Throws<FormatException>(() => Converter.Parser<SrtSubttile>(path));
        File.Delete(path);
    }

    [Fact]
    public void Converter_writes_srt_lrc_and_vassrt()
    {
        // SRT keeps the milliseconds (1:05.456 becomes 00:01:05,456) and writes each text line on
        // its own line.
        Assert.Equal("1\r\n00:00:00,240 --> 00:00:03,900\nWhat is your name?\r\nSecond line\r\n\r\n2\r\n00:01:05,456 --> 00:01:06,000\nBob\r\n\r\n".Replace("\r\n", Environment.NewLine),
            Converter.Converter<SrtSubttile>(Items()));
        // LRC cuts times to hundredths (456 ms becomes .45, 240 ms becomes .24) and joins text
        // lines with a literal backslash-n.
        Assert.Equal($"[00:00.24] What is your name?\\nSecond line{Environment.NewLine}[01:05.45] Bob{Environment.NewLine}",
            Converter.Converter<LrcSubttile>(Items()));
        // VasSrt keeps whole seconds only (240 ms becomes 00:00:00) and joins text lines with a
        // space.
        Assert.Equal($"[00:00:00]\tWhat is your name? Second line{Environment.NewLine}[00:01:05]\tBob{Environment.NewLine}",
            Converter.Converter<VasSrtSubttile>(Items()));
    }

    [Fact]
    public void Lrc_minutes_pass_ten_and_count_hours()
    {
        // 1 h 5 min 30 s becomes 65 minutes, because the LRC timestamp here has no hour field.
        var item = new SubtitleItem { Start = new TimeSpan(1, 5, 30), Text = ["x"] };
        Assert.StartsWith("[65:30.00]", Converter.Converter<LrcSubttile>([item]));
    }

    [Fact]
    public void Save_writes_utf8_with_bom_and_reads_back()
    {
        var path = Path.GetTempFileName();
        Converter.Save<SrtSubttile>(Items(), path);
        // The first three bytes must be the UTF-8 byte order mark, and the file must still parse
        // back to two items.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path)[..3]);
        Assert.Equal(2, Converter.Parser<SrtSubttile>(path).Count);
        File.Delete(path);
    }

    [Fact]
    public void Lrc_and_vassrt_parsers_are_not_supported()
    {
        Assert.Throws<NotSupportedException>(() => Converter.ParserByString<LrcSubttile>(""));
        Assert.Throws<NotSupportedException>(() => Converter.Parser<LrcSubttile>("x"));
        Assert.Throws<NotSupportedException>(() => Converter.ParserByString<VasSrtSubttile>(""));
        Assert.Throws<NotSupportedException>(() => Converter.Parser<VasSrtSubttile>("x"));
    }

    [Fact]
    public void Srt_and_vassrt_refuse_an_item_without_end()
    {
        // End is not set, so writing the item as SRT or as VasSrt must throw.
        var item = new SubtitleItem { Start = TimeSpan.Zero, Text = ["x"] };
        Assert.Throws<Exception>(() => Converter.Converter<SrtSubttile>([item]));
        Assert.Throws<Exception>(() => Converter.Converter<VasSrtSubttile>([item]));
    }
}
