/*
 * Exercises the engine's HTTP API and its message hub against the one Kestrel instance that
 * EngineFixture starts for the "engine" collection. Requests go through the fixture's shared
 * HttpClient. SendAsync adds an Accept-Language header where the answer depends on the request
 * language. Several tests read or reset the static TaskCore directly, so the class shares the
 * collection's serial order with the task-run tests. The probe tests make their media files with
 * ffmpeg through EngineFixture.MakeMedia. WaitFor is the polling helper that the other test
 * classes reuse.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using Microsoft.AspNetCore.SignalR.Client;

namespace Engine.Tests;

[Collection("engine")]
public class EngineHttpTests(EngineFixture engine)
{
    private readonly HttpClient _client = engine.Client;

    /// <summary>
    /// Sends a request with the given Accept-Language value. The content is optional and stays null
    /// for GET requests.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string language, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.AcceptLanguage.ParseAdd(language);
        return await _client.SendAsync(request);
    }

    /// <summary>
    /// Each case names a culture and the text that both routes must answer with in that culture.
    /// </summary>
    [Theory]
    [InlineData("en-US", "This is the subtitle engine")]
    [InlineData("zh-CN", "这是字幕引擎")]
    public async Task Description_and_lang_answer_in_the_request_language(string language, string text)
    {
        foreach (var route in new[] { "api/system/description", "api/system/lang" })
            Assert.Equal(text, await (await SendAsync(HttpMethod.Get, route, language)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SetLang_changes_the_configured_language()
    {
        // Starts from a known en-US value so that the change to zh-CN can be seen. It sets en-US
        // back afterwards because TaskCore.Config is static and later tests in the collection read
        // it.
        TaskCore.SetConfig(new ConfigModel { Language = "en-US" });
        (await _client.PostAsync("api/system/set-lang?culture=zh-CN", null)).EnsureSuccessStatusCode();
        Assert.Equal("zh-CN", TaskCore.Config.Language);
        TaskCore.Config.Language = "en-US";
    }

    [Fact]
    public async Task Work_and_test_answer_the_base_directory()
    {
        // Both the GET route and the POST route must answer AppContext.BaseDirectory.
        Assert.Equal(AppContext.BaseDirectory, await _client.GetStringAsync("api/system/work"));
        Assert.Equal(AppContext.BaseDirectory, await (await _client.PostAsync("api/system/test", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task QuickFileMd5_answers_the_file_hash()
    {
        // The file holds the three bytes "abc", so the expected answer is their MD5 digest in
        // lowercase hex.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        var response = await _client.PostAsync("api/system/quick-file-md5?path=" + Uri.EscapeDataString(path), null);
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Builds the save-subtitle body as an anonymous object that PostAsJsonAsync serializes. It has
    /// one subtitle with both plain and alignment times and every output flag on; the caller
    /// chooses the alignment flag and the output file name. Times are strings in TimeSpan form, for
    /// example "00:00:02.500" for 2.5 s.
    /// </summary>
    private static object SaveRequest(string dir, bool alignment, string fileName) => new
    {
        SavePath = dir,
        FileName = fileName,
        Task = new
        {
            FileName = "movie.mp4", SourceLanguage = "en", ToLanguage = "zh", IsSRT = true, IsLRC = true,
            IsOriginalLanguage = true, IsOutputLanguage = true, IsBilingualSubtitles = true, IsSubtitleAlignment = alignment,
            InitSubtitles = new[]
            {
                new { OriginalText = "Hello", Result = "你好", StartTime = "00:00:01", EndTime = "00:00:02.500", AlignmentStartTime = "00:00:01.200", AlignmentEndTime = "00:00:02.300" },
            },
        },
    };

    [Fact]
    public async Task SaveSubtitle_writes_every_chosen_file_under_SavePath()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // With "clip" as FileName there are three language variants (en, zh and the bilingual
        // "all"), each in two formats, so six files are expected.
        Assert.True(await (await _client.PostAsJsonAsync("api/system/save-subtitle", SaveRequest(dir, false, "clip"))).Content.ReadFromJsonAsync<bool>());
        Assert.Equal(["clip.all.lrc", "clip.all.srt", "clip.en.lrc", "clip.en.srt", "clip.zh.lrc", "clip.zh.srt"],
            Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        // The bilingual SRT holds the original line and then the translation. The 2.500 s end time
        // is written with a comma, as 00:00:02,500. Replace folds CRLF so the check holds on every
        // platform.
        Assert.Equal("1\n00:00:01,000 --> 00:00:02,500\nHello\n你好\n\n", File.ReadAllText(Path.Combine(dir, "clip.all.srt")).Replace("\r\n", "\n"));
        // The zh LRC holds only the translation, with the 1 s start written as
        // minutes:seconds.hundredths.
        Assert.Equal("[00:01.00] 你好\n", File.ReadAllText(Path.Combine(dir, "clip.zh.lrc")).Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task SaveSubtitle_with_alignment_writes_the_alignment_files_too()
    {
        // A null FileName gives files named after the task's movie.mp4, as the
        // movie.zh.alignment.srt check below shows. Alignment adds an alignment copy of each of
        // the six files, so twelve are expected.
        var dir = Directory.CreateTempSubdirectory().FullName;
        (await _client.PostAsJsonAsync("api/system/save-subtitle", SaveRequest(dir, true, null))).EnsureSuccessStatusCode();
        Assert.Equal(12, Directory.GetFiles(dir).Length);
        // The alignment SRT uses the alignment times of 1.200 s and 2.300 s, not the plain span of
        // 1 s to 2.5 s.
        Assert.Contains("00:00:01,200 --> 00:00:02,300\n你好", File.ReadAllText(Path.Combine(dir, "movie.zh.alignment.srt")).Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task GpuList_names_the_one_adapter()
    {
        // Assert.Single requires exactly one adapter and returns it for the blank check.
        var list = await _client.GetFromJsonAsync<List<string>>("api/system/gpu-list");
        Assert.False(string.IsNullOrWhiteSpace(Assert.Single(list)));
    }

    [Fact]
    public async Task Video_is_served_whole_and_by_range()
    {
        var path = Path.GetTempFileName();
        // Byte i holds the value i, so any range can be checked against its own offsets.
        File.WriteAllBytes(path, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        var url = "api/system/video?localAddress=" + Uri.EscapeDataString(path);
        Assert.Equal(100, (await _client.GetByteArrayAsync(url)).Length);

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The range 10-13 includes both ends, so the 206 answer must carry exactly the four bytes
        // 10, 11, 12 and 13.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(10, 13);
        var response = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(new byte[] { 10, 11, 12, 13 }, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task CalcSubtitleWords_counts_the_vassrt_text()
    {
        var srt = "1\n00:00:01,000 --> 00:00:02,000\nHello world\n";
        var response = await _client.PostAsJsonAsync("api/system/calc-subtitle-words", srt);
        // The answer is a character count of the text in VasSrt form, not a word count. It is
        // "[00:00:01]" (10) plus a tab (1) plus "Hello world" (11) plus the newline, which makes
        // 23 where Environment.NewLine is "\n".
        var expected = ("[00:00:01]\tHello world" + Environment.NewLine).Length;
        Assert.Equal(expected, await response.Content.ReadFromJsonAsync<int>());
    }

    /// <summary>
    /// Posts the path as the form field filePath. The language defaults to en-US, so error texts
    /// come back in English.
    /// </summary>
    private async Task<HttpResponseMessage> MediaInfoAsync(string path, string language = "en-US") =>
        await SendAsync(HttpMethod.Post, "api/task/media-info", language, new FormUrlEncodedContent([new("filePath", path)]));

    [Fact]
    public async Task MediaInfo_probes_a_video()
    {
        // A 3 s clip. The probed duration may differ slightly, so any value from 2.9 s to 3.2 s
        // passes.
        var path = EngineFixture.MakeMedia(Directory.CreateTempSubdirectory().FullName, "clip.mp4", 3);
        var info = await (await MediaInfoAsync(path)).Content.ReadFromJsonAsync<JsonElement>();
        // The engine's hash must match a QuickFileMd5 computed here over the same file.
        using (var md5 = new Q.Subtitle.Common.QuickFileMd5(path)) Assert.Equal(md5.QuickMd5(), info.GetProperty("hash").GetString());
        Assert.InRange(TimeSpan.Parse(info.GetProperty("duration").GetString()!).TotalSeconds, 2.9, 3.2);
        Assert.Equal("clip.mp4", info.GetProperty("fileName").GetString());
        Assert.Equal(new FileInfo(path).Length, info.GetProperty("size").GetInt64());
        // taskGuid is checked only for its form: 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", info.GetProperty("taskGuid").GetString());
    }

    [Fact]
    public async Task MediaInfo_refuses_a_missing_file_and_a_file_without_audio()
    {
        // The missing file is asked for in zh-CN, so the 400 text comes back in Chinese. The
        // silent clip uses the default en-US.
        var missing = await MediaInfoAsync("/no/such/file.mp4", "zh-CN");
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("文件不存在", await missing.Content.ReadAsStringAsync());

        // audio: false leaves out the sine tone, so the file has video only and must be refused.
        var silent = await MediaInfoAsync(EngineFixture.MakeMedia(Directory.CreateTempSubdirectory().FullName, "silent.mp4", 2, audio: false));
        Assert.Equal(HttpStatusCode.BadRequest, silent.StatusCode);
        Assert.Equal("The media file could not be read, or it has no audio", await silent.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TranslationInfo_and_stop_answer_when_nothing_runs()
    {
        // With no run started, both routes must still succeed, and the core must end in 未运行.
        Assert.True((await _client.GetAsync("api/task/translation-info")).IsSuccessStatusCode);
        Assert.True((await _client.PostAsync("api/task/stop", null)).IsSuccessStatusCode);
        Assert.Equal(TaskCoreState.未运行, TaskCore.GetState());
    }

    [Fact]
    public async Task Hub_relays_notices_and_answers_its_calls()
    {
        // Two separate connections show that a notice sent by one client reaches another. The
        // sender's own notice list is thrown away.
        var (sender, _) = await engine.ConnectAsync();
        var (receiver, notices) = await engine.ConnectAsync();
        // The anonymous object's Event and Data arrive as the camelCase properties "event" and
        // "data".
        await sender.InvokeAsync("NoticeAsync", new { Event = "Log", Data = "hello" });
        // Notices arrive asynchronously, so the test polls before it reads the first one.
        await WaitFor(() => notices.Count > 0);
        Assert.Equal("Log", notices[0].GetProperty("event").GetString());
        Assert.Equal("hello", notices[0].GetProperty("data").GetString());

        // GetSubTitleListAsync answers a fixed two-item list. ReceiveMessage and SendMessage are
        // only checked to finish without a hub error.
        Assert.Equal(["11", "222"], await sender.InvokeAsync<List<string>>("GetSubTitleListAsync"));
        await sender.InvokeAsync("ReceiveMessage", "user", "message");
        await sender.InvokeAsync("SendMessage", "user", "message");
        await sender.DisposeAsync();
        await receiver.DisposeAsync();
    }

    /// <summary>
    /// Polls the condition every 50 ms until it holds. Once the given number of seconds has passed,
    /// it fails with "timed out". A condition that is already true returns at once, with no delay.
    /// </summary>
    internal static async Task WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.Now < end, "timed out");
    }
}
