/*
 * Runs transcription tasks end to end through the engine. Each test makes a clip with ffmpeg,
 * fills a TaskModel from api/task/media-info, grants credit on the stub server and starts the run
 * over HTTP. It then follows the run through hub notices and the static TaskCore. RunToEndAsync
 * returns only after the core's 未运行 notice, and the long-run tests stop their run before they end.
 * The shared ModelDir holds the tiny model and a link to the stub plugins; FakePluginModelDir
 * builds one-off model folders. PluginTests reuses PrepareAsync, CreditAsync, Of and Files.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Engine.Application.Model;
using Engine.Application.Taskmgr;

namespace Engine.Tests;

[Collection("engine")]
public class TaskRunTests(EngineFixture engine)
{
    /// <summary>
    /// The tiny model and a link to stubs/plugin.
    /// </summary>
    internal static readonly Lazy<string> ModelDir = new(() =>
    {
        // Built once, on first use. TinyModel.Write writes the model file.
        var dir = Directory.CreateTempSubdirectory("models").FullName;
        TinyModel.Write(Path.Combine(dir, "ggml-tiny.bin"));
        // Walks up from the build output until it finds a folder that holds stubs/plugin. It then
        // links "plugin" inside the model folder to that folder, so the stub tools sit under
        // ModelDir.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "plugin"))) root = root.Parent!;
        Directory.CreateSymbolicLink(Path.Combine(dir, "plugin"), Path.Combine(root.FullName, "stubs", "plugin"));
        return dir;
    });

    /// <summary>
    /// A ModelDir whose plugin/{folder}/{file} is the given script.
    /// </summary>
    internal static string FakePluginModelDir(string folder, string file, string script)
    {
        // Each call gets a new folder that links only the tiny model. Its plugin tree therefore
        // holds just the one script given.
        var dir = Directory.CreateTempSubdirectory("models").FullName;
        File.CreateSymbolicLink(Path.Combine(dir, "ggml-tiny.bin"), Path.Combine(ModelDir.Value, "ggml-tiny.bin"));
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "plugin", folder)).FullName, file);
        File.WriteAllText(path, script);
        // Owner read, write and execute, so the script can be run directly through the /bin/sh
        // line at its top.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    /// <summary>
    /// A media file of the given length, its TaskModel filled from api/task/media-info, and a Config.
    /// </summary>
    internal async Task<(TaskModel task, ConfigModel config)> PrepareAsync(int seconds = 4, bool gpu = false)
    {
        // Each call uses a fresh temp folder, so output files from other runs never mix into
        // Files.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var media = EngineFixture.MakeMedia(dir, "clip.mp4", seconds);
        var info = await (await engine.Client.PostAsync("api/task/media-info", new FormUrlEncodedContent([new("filePath", media)])))
            .Content.ReadFromJsonAsync<JsonElement>();
        // Defaults are English to Chinese by machine translation with the tiny model, no voice
        // separation, and SRT and LRC output for both languages. Tests change fields before
        // starting.
        var task = new TaskModel
        {
            Id = 1, TaskGuid = info.GetProperty("taskGuid").GetString(), FilePath = media, FileName = info.GetProperty("fileName").GetString(),
            Duration = TimeSpan.Parse(info.GetProperty("duration").GetString()!), FileSize = info.GetProperty("size").GetInt64(),
            Hash = info.GetProperty("hash").GetString(), SourceLanguage = "en", ToLanguage = "zh", VoiceExtractType = VoiceExtractType.不使用,
            ExtractAiModel = "tiny", TranslateType = TranslateType.机器翻译, IsSRT = true, IsLRC = true, IsOriginalLanguage = true, IsOutputLanguage = true,
        };
        // Temp files go to a "temp" subfolder beside the clip. The stub server is the service base
        // URL, and the first listed graphics adapter is the GPU name.
        var config = new ConfigModel
        {
            IsGpu = gpu, ThreadCount = 2, TempPath = Path.Combine(dir, "temp"), Token = "token", Language = "en-US",
            ServerBaseUrl = StubServer.Url, ModelDir = ModelDir.Value, GpuName = Whisper.Library.listGraphicAdapters()[0],
        };
        return (task, config);
    }

    /// <summary>
    /// Grants the stub account the clip's duration in whole seconds, for example 4 for the 4 s
    /// clip. A new HttpClient is used because the engine client's base address points at the
    /// engine.
    /// </summary>
    internal static async Task CreditAsync(TaskModel task) =>
        (await new HttpClient().PostAsync(StubServer.Url + "stub/credit?seconds=" + (long)task.Duration.TotalSeconds, null)).EnsureSuccessStatusCode();

    /// <summary>
    /// Returns, as an int, the core state that the start route answers.
    /// </summary>
    private async Task<int> StartAsync(TaskModel task, ConfigModel config) =>
        await (await engine.Client.PostAsJsonAsync("api/task/start", new TaskCoreStartRequest { List = [task], Config = config }))
            .Content.ReadFromJsonAsync<int>();

    /// <summary>
    /// Locks the same list that the hub handler in ConnectAsync adds to, so a read never overlaps
    /// an arriving notice. It returns the "data" of every notice whose "event" equals the name.
    /// </summary>
    internal static List<JsonElement> Of(List<JsonElement> notices, string name)
    {
        lock (notices) return notices.Where(n => n.GetProperty("event").GetString() == name).Select(n => n.GetProperty("data")).ToList();
    }

    /// <summary>
    /// Waits for the core's last notice (停止中 → 未运行).
    /// </summary>
    private static Task WaitForCoreStopAsync(List<JsonElement> notices) => EngineHttpTests.WaitFor(() => CoreStopped(notices), 120);

    /// <summary>
    /// True once any TaskCoreState notice reports 未运行 as its new state.
    /// </summary>
    private static bool CoreStopped(List<JsonElement> notices) =>
        Of(notices, "TaskCoreState").Any(d => d.GetProperty("newState").GetInt32() == (int)TaskCoreState.未运行);

    /// <summary>
    /// The distinct task states seen in TaskInfo notices. A completed run expects exactly 运行中, 等待翻译
    /// and 已完成.
    /// </summary>
    private static List<int> States(List<JsonElement> notices) =>
        Of(notices, "TaskInfo").Select(d => d.GetProperty("state").GetInt32()).Distinct().ToList();

    /// <summary>
    /// The names of the files beside the clip, without the clip itself, sorted so they can be
    /// compared with a fixed list.
    /// </summary>
    internal static string[] Files(TaskModel task) =>
        Directory.GetFiles(Path.GetDirectoryName(task.FilePath)!).Select(Path.GetFileName).Where(f => f != "clip.mp4").Order().ToArray()!;

    private async Task AssertCompletedRunAsync(bool gpu)
    {
        var (task, config) = await PrepareAsync(gpu: gpu);
        await CreditAsync(task);
        // Connects to the hub before starting, so no notice of the run is lost.
        var (hub, notices) = await engine.ConnectAsync();
        var translationInfo = new HashSet<string>();

        Assert.Equal((int)TaskCoreState.运行中, await StartAsync(task, config));
        // Each poll also reads translation-info, blocking on .Result inside the condition. It
        // keeps every distinct answer, so a short-lived "Translating the subtitles" is still
        // caught.
        await EngineHttpTests.WaitFor(() =>
        {
            translationInfo.Add(engine.Client.GetStringAsync("api/task/translation-info").Result);
            return CoreStopped(notices);
        }, 120);

        Assert.Equal([(int)TaskState.运行中, (int)TaskState.等待翻译, (int)TaskState.已完成], States(notices));
        Assert.NotEmpty(Of(notices, "AddSubtitle"));
        Assert.NotEmpty(Of(notices, "TranslationState"));
        var subtitles = TaskCore.GetTasks()[0].Subtitles;
        Assert.NotEmpty(subtitles);
        // The stub translation puts "[zh] " in front of the original text.
        Assert.All(subtitles, s => Assert.Equal("[zh] " + s.OriginalText, s.Result));
        Assert.Contains("Translating the subtitles", translationInfo);
        Assert.Equal(["clip.en.lrc", "clip.en.srt", "clip.zh.lrc", "clip.zh.srt"], Files(task));
        // ChangeExtension turns clip.mp4 into clip.zh.srt.
        Assert.Contains("[zh] " + subtitles[0].OriginalText, File.ReadAllText(Path.ChangeExtension(task.FilePath, "zh.srt")));
        Assert.Equal(TaskCoreState.未运行, TaskCore.GetState());
        await hub.DisposeAsync();
    }

    [Fact]
    public Task Cpu_run_transcribes_translates_and_writes_the_files() => AssertCompletedRunAsync(gpu: false);

    [Fact]
    public Task Gpu_run_transcribes_translates_and_writes_the_files() => AssertCompletedRunAsync(gpu: true);

    [Fact]
    public async Task Gpu_run_transcribes_a_non_english_source_as_the_cpu_run_does()
    {
        var texts = new List<string[]>();
        foreach (var gpu in new[] { false, true })
        {
            // A 30 s clip with "de" as both source and target, so the compared texts are
            // untranslated transcripts.
            var (task, config) = await PrepareAsync(seconds: 30, gpu: gpu);
            task.SourceLanguage = task.ToLanguage = "de";
            await CreditAsync(task);
            var (result, _) = await RunToEndAsync(task, config);
            texts.Add(result.Subtitles.Select(s => s.OriginalText).ToArray());
        }
        Assert.NotEmpty(texts[0]);
        // The GPU transcript must equal the CPU transcript line for line.
        Assert.Equal(texts[0], texts[1]);
    }

    internal async Task<(TaskModel task, List<JsonElement> notices)> RunToEndAsync(TaskModel task, ConfigModel config)
    {
        // Connecting before the start means the final state notice is among the kept ones. The
        // task returned is TaskCore's first task, not the model that was passed in.
        var (hub, notices) = await engine.ConnectAsync();
        await StartAsync(task, config);
        await WaitForCoreStopAsync(notices);
        await hub.DisposeAsync();
        return (TaskCore.GetTasks()[0], notices);
    }

    [Fact]
    public async Task Without_credit_the_task_fails_with_the_refusal()
    {
        // There is no CreditAsync call, so the stub reports 0 s left against the clip's whole
        // seconds.
        var (task, config) = await PrepareAsync();
        var (result, notices) = await RunToEndAsync(task, config);
        Assert.Equal(TaskState.失败, result.State);
        Assert.StartsWith($"Not enough time left: 0 s of {(long)task.Duration.TotalSeconds} s. Error Id:", result.Info);
        // Exactly one TimeNot notice is expected, and no subtitle file may be written.
        Assert.Single(Of(notices, "TimeNot"));
        Assert.Empty(Files(task));
    }

    [Fact]
    public async Task A_missing_model_fails_in_the_configured_language()
    {
        var (task, config) = await PrepareAsync();
        // An unknown model name. The failure text comes in zh-CN, the config's language, because
        // this request sends no Accept-Language header.
        task.ExtractAiModel = "missing";
        config.Language = "zh-CN";
        var (result, _) = await RunToEndAsync(task, config);
        Assert.Equal(TaskState.失败, result.State);
        Assert.StartsWith("找不到AI模型文件. Error Id:", result.Info);
    }

    [Fact]
    public async Task Same_source_and_target_language_writes_the_files_untranslated()
    {
        var (task, config) = await PrepareAsync();
        // The target equals the source and the original-language flag is off. Each result must
        // equal its original, and the two files carry no language suffix.
        task.ToLanguage = "en";
        task.IsOriginalLanguage = false;
        await CreditAsync(task);
        var (result, _) = await RunToEndAsync(task, config);
        Assert.Equal(TaskState.已完成, result.State);
        Assert.All(result.Subtitles, s => Assert.Equal(s.OriginalText, s.Result));
        Assert.Equal(["clip.lrc", "clip.srt"], Files(task));
    }

    /// <summary>
    /// Starts a long run and waits until it transcribes.
    /// </summary>
    private async Task<(TaskModel task, ConfigModel config, List<JsonElement> notices)> StartLongRunAsync()
    {
        // A 600 s clip keeps the run busy long enough to be interrupted. The method waits at most
        // 60 s for the first subtitle.
        var (task, config) = await PrepareAsync(seconds: 600);
        await CreditAsync(task);
        var (_, notices) = await engine.ConnectAsync();
        Assert.Equal((int)TaskCoreState.运行中, await StartAsync(task, config));
        await EngineHttpTests.WaitFor(() => Of(notices, "AddSubtitle").Count > 0, 60);
        return (task, config, notices);
    }

    [Fact]
    public async Task Stop_during_a_run_puts_the_task_and_core_back()
    {
        var (_, _, notices) = await StartLongRunAsync();
        (await engine.Client.PostAsync("api/task/stop", null)).EnsureSuccessStatusCode();
        // The states are checked as soon as stop answers, so stop must have reset the task and the
        // core before answering. The test then still waits for the core's 未运行 notice.
        Assert.Equal(TaskState.未运行, TaskCore.GetTasks()[0].State);
        Assert.Equal(TaskCoreState.未运行, TaskCore.GetState());
        await WaitForCoreStopAsync(notices);
    }

    [Fact]
    public async Task A_second_start_while_running_changes_nothing()
    {
        var (task, config, _) = await StartLongRunAsync();
        // A second clip is prepared, and starting it during the run answers 運行中 while TaskCore's
        // list keeps only the first task.
        var (other, _) = await PrepareAsync();
        Assert.Equal((int)TaskCoreState.运行中, await StartAsync(other, config));
        Assert.Equal(task.TaskGuid, Assert.Single(TaskCore.GetTasks()).TaskGuid);
        (await engine.Client.PostAsync("api/task/stop", null)).EnsureSuccessStatusCode();
    }
}
