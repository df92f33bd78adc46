/*
 * Tests the shared helpers in Q.Subtitle.Common: sampled and full MD5 hashing of files, deletion
 * of files older than a given time, packing and reading back GPT requests and replies, prompt
 * versions 4 and 5 with their parsers, and localized strings. Each file test writes its own
 * temporary file or folder, so the tests do not depend on each other. Chat replies are built in
 * the ChatServerResult shape through Reply. Random data uses fixed seeds, so every run hashes the
 * same bytes.
 */
using System.Security.Cryptography;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;

namespace Engine.Tests;

public class CommonTests
{
    private static string TempFile(byte[] data)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void QuickMd5_of_a_small_file_is_the_full_hash()
    {
        // At 50 × 1024 = 51 200 bytes the quick hash must equal the full MD5, so a file this small
        // is hashed whole.
        var data = new byte[50 * 1024];
        new Random(1).NextBytes(data);
        using var md5 = new QuickFileMd5(TempFile(data));
        var full = Convert.ToHexString(MD5.HashData(data)).ToLower();
        Assert.Equal(full, md5.QuickMd5());
        Assert.Equal(full, md5.FullMD5());
    }

    [Fact]
    public void QuickMd5_of_a_large_file_samples_blocks()
    {
        // At 100 000 bytes the quick hash must differ from the full one, so the switch to sampled
        // hashing lies above 51 200 bytes and at or below 100 000.
        var data = new byte[100_000];
        new Random(2).NextBytes(data);
        var path = TempFile(data);
        string quick, full;
        using (var md5 = new QuickFileMd5(path)) { quick = md5.QuickMd5(); full = md5.FullMD5(); }
        Assert.Matches("^[0-9a-f]{32}$", quick);
        Assert.NotEqual(full, quick);
        // Byte 700 lies between the first two sampled blocks (0-511 and 1000-1511).
        data[700] ^= 0xFF;
        File.WriteAllBytes(path, data);
        // After byte 700 is flipped, the quick hash stays the same while the full hash changes,
        // which shows that byte lies outside every sampled block.
        using (var md5 = new QuickFileMd5(path)) { Assert.Equal(quick, md5.QuickMd5()); Assert.NotEqual(full, md5.FullMD5()); }
        // Byte 1000 begins the second sampled block, so flipping it must change the quick hash.
        data[1000] ^= 0xFF;
        File.WriteAllBytes(path, data);
        using (var md5 = new QuickFileMd5(path)) Assert.NotEqual(quick, md5.QuickMd5());
    }

    [Fact]
    public void Md5_of_an_empty_file_is_zeros()
    {
        using var md5 = new QuickFileMd5(TempFile([]));
        // An empty file gives 32 zeros from both methods rather than the MD5 of zero bytes.
        Assert.Equal(new string('0', 32), md5.QuickMd5());
        Assert.Equal(new string('0', 32), md5.FullMD5());
    }

    [Fact]
    public void DelFile_deletes_older_files_and_empty_folders()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "old"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");
        File.WriteAllText(Path.Combine(root, "old", "b.txt"), "b");
        // The 1.1 s pauses on each side of the cutoff keep the file times clearly apart even where
        // timestamps have a resolution of one second.
        Thread.Sleep(1100);
        var time = DateTime.Now;
        Thread.Sleep(1100);
        File.WriteAllText(Path.Combine(root, "new.txt"), "n");

        // The count is 2 for a.txt and old/b.txt, so only files are counted; the emptied folder
        // old is removed, while root stays because new.txt is still newer than the cutoff.
        Assert.Equal(2, CommonTools.DelFile(root, time));
        Assert.Equal([Path.Combine(root, "new.txt")], Directory.GetFileSystemEntries(root));

        // With a cutoff one second ahead, new.txt is older too; after deleting it the now-empty
        // root folder itself is removed, and the result is 1.
        Assert.Equal(1, CommonTools.DelFile(root, DateTime.Now.AddSeconds(1)));
        Assert.False(Directory.Exists(root));
    }

    /// <summary>
    /// Wraps the text as the single choice of a ChatServerResult, which is the shape V3_TryToFix
    /// reads.
    /// </summary>
    private static ChatServerResult Reply(string content) =>
        new() { Data = new() { Choices = [new() { Message = new() { Content = content } }] } };

    [Fact]
    public void V3_request_numbers_items_in_pairs_and_the_reply_is_read_back()
    {
        var request = GptTools.V3_请求封装([" Hello ", "World"]);
        // Each item takes a key of two numbers (item 1 becomes '1-2', item 2 becomes '3-4'), its
        // value is trimmed and single-quoted, and a trailing comma comes before the closing brace;
        // CRLF is normalized so the check holds on every platform.
        Assert.Equal("{\n    '1-2':'Hello',\n'3-4':'World',\n}", request.Replace("\r\n", "\n"));
        // The request itself, inside a json code fence, must parse back to the trimmed items in
        // the same order.
        Assert.Equal(["Hello", "World"], GptTools.V3_TryToFix(Reply("```json\n" + request + "\n```")));
    }

    [Fact]
    public void V3_TryToFix_takes_the_json_out_of_prose_and_drops_blank_values()
    {
        // Prose before and after the object is skipped, and of the four values only 你好 and 世界 are
        // kept: the 。 and the blank value are dropped.
        var list = GptTools.V3_TryToFix(Reply("Here you go:\n{\"1-2\":\"你好\",\"3-4\":\"。\",\"5-6\":\" \",\"7-8\":\"世界\"}\nDone."));
        Assert.Equal(["你好", "世界"], list);
        // A reply with no JSON object throws rather than returning an empty list.
        Assert.ThrowsAny<Exception>(() => GptTools.V3_TryToFix(Reply("no json here")));
    }

    [Fact]
    public void Prompt_4_is_yaml_and_its_reply_parses_through_fences_and_prose()
    {
        var prompt = new PromptManage(["Hello", "World"], "en", "zh").PromptGenerate(4);
        // Version 4 puts everything in the user message and has no system prompt.
        Assert.Null(prompt.System);
        // Subtitles become a YAML list with ids counted from 1, wrapped in yaml_subtitles tags.
        Assert.Contains("<yaml_subtitles>\n- id: 1\n  text: Hello\n- id: 2\n  text: World\n</yaml_subtitles>", prompt.User.Replace("\r\n", "\n"));
        Assert.Contains("into zh", prompt.User);

        Assert.Equal(["你好", "世界"], PromptManage.PromptParse("Sure:\n```yaml\n- id: 1\n  text: 你好\n- id: 2\n  text: 世界\n```\nAnything else?", 4));
        // A text key with no colon, whose value sits on the next indented line, is still read.
        Assert.Equal(["你好"], PromptManage.PromptParse("Result:\n- id: 1\n  text\n    你好", 4));
    }

    [Fact]
    public void Prompt_5_is_json_and_its_reply_parses_through_fences_and_prose()
    {
        var prompt = new PromptManage(["It's", "World"], "en", "zh").PromptGenerate(5);
        Assert.Contains("从en翻译成zh", prompt.User);
        Assert.Contains("包含2项内容", prompt.User);
        // Version 5 lists items as single-quoted JSON with Index counted from 0, and the
        // apostrophe in It's is left as it is.
        Assert.EndsWith("[{'Index':0,'Val':'It's'},{'Index':1,'Val':'World'}]", prompt.User);

        // Prose and the code fence are skipped, and each Val is trimmed.
        Assert.Equal(["你好", "世界"], PromptManage.PromptParse("译文如下：\n```json\n[{\"Index\":0,\"Val\":\" 你好 \"},{\"Index\":1,\"Val\":\"世界\"}]\n```\n请注意。", 5));
        // Brackets inside a value, as in [笑], do not break locating the JSON array within the
        // prose.
        Assert.Equal(["[笑] 你好"], PromptManage.PromptParse("结果 [{\"Index\":0,\"Val\":\"[笑] 你好\"}] 完", 5));
    }

    [Fact]
    public void Other_prompt_versions_are_not_supported()
    {
        // Version 3 is rejected when a prompt is generated, and version 6 when a reply is parsed.
        Assert.Throws<NotSupportedException>(() => new PromptManage(["x"], "en", "zh").PromptGenerate(3));
        Assert.Throws<NotSupportedException>(() => PromptManage.PromptParse("x", 6));
    }

    [Fact]
    public void QLanguage_answers_in_the_set_language()
    {
        // Init runs before any SetLanguage call.
        QLanguage.Init();
        QLanguage.SetLanguage("zh-CN");
        Assert.Equal("登录", QLanguage.GetString<LanguageResource>(r => r.Login));
        QLanguage.SetLanguage("en-US");
        Assert.Equal("Login", QLanguage.GetString<LanguageResource>(r => r.Login));
        Assert.Equal("Choose File", QLanguage.GetString<LanguageResource>(r => r.ChooseFile));
        // ja is not a provided language, so the English text is returned.
        QLanguage.SetLanguage("ja");
        Assert.Equal("Login", QLanguage.GetString<LanguageResource>(r => r.Login));
        // A selector that is not a plain property access gives NotTranslat instead of a resource
        // string.
        Assert.Equal("NotTranslat", QLanguage.GetString<LanguageResource>(r => r.Login + "!"));
    }
}
