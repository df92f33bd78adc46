/*
 * Runs whole tasks through the engine's two plugins, voice separation and timeline alignment. It
 * reuses TaskRunTests to prepare a clip, grant credit and run the task to its end. Some tests
 * point the config's ModelDir at a folder whose plugin is a small shell script, which makes the
 * tool fail, print progress for a long time or return a mismatched result. Progress and outcome
 * are read from hub notices, mostly the "info" texts of TaskInfo notices picked out by prefix.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using static Engine.Tests.TaskRunTests;

namespace Engine.Tests;

[Collection("engine")]
public class PluginTests(EngineFixture engine)
{
    /// <summary>
    /// A TaskRunTests built on this class's fixture, so its helpers drive the same engine and the
    /// same static TaskCore.
    /// </summary>
    private readonly TaskRunTests _runs = new(engine);

    /// <summary>
    /// Returns the distinct "info" strings of TaskInfo notices that start with the prefix. A
    /// missing info counts as an empty string.
    /// </summary>
    private static List<string> Infos(List<JsonElement> notices, string prefix) =>
        Of(notices, "TaskInfo").Select(d => d.GetProperty("info").GetString() ?? "").Where(i => i.StartsWith(prefix)).Distinct().ToList();

    [Fact]
    public async Task Small_voice_model_separates_the_voice_then_the_run_goes_on()
    {
        var (task, config) = await _runs.PrepareAsync();
        task.VoiceExtractType = VoiceExtractType.小模型;
        await CreditAsync(task);
        var (result, notices) = await _runs.RunToEndAsync(task, config);

        Assert.Equal(TaskState.已完成, result.State);
        // A 4 s clip needs one split part. The last separation progress line must report 100%
        // together with a speed in it/s.
        Assert.Equal(["Splitting the audio, part 1"], Infos(notices, "Splitting"));
        Assert.Matches(@"^Separating the voice: 100%, speed [\d.]+it/s$", Infos(notices, "Separating").Last());
        // The per-task temp folder, under TempPath and named after the hash, must be gone once the
        // run ends.
        Assert.False(Directory.Exists(Path.Combine(config.TempPath, task.Hash)));
        Assert.All(result.Subtitles, s => Assert.Equal("[zh] " + s.OriginalText, s.Result));
        Assert.Equal(["clip.en.lrc", "clip.en.srt", "clip.zh.lrc", "clip.zh.srt"], Files(task));
    }

    [Fact]
    public async Task Large_voice_model_separates_ten_minute_slices_and_merges_them()
    {
        // A 610 s clip is split into a 600 s part and a 10 s part. So two splitting notices are
        // expected, and progress reports 50% after the first part.
        var (task, config) = await _runs.PrepareAsync(seconds: 610);
        task.VoiceExtractType = VoiceExtractType.大模型;
        await CreditAsync(task);
        var (hub, notices) = await engine.ConnectAsync();
        await engine.Client.PostAsJsonAsync("api/task/start", new TaskCoreStartRequest { List = [task], Config = config });
        // The run is stopped as soon as subtitle extraction starts, waiting at most 120 s. The
        // checks that follow expect the split folder gone and the merged voice file kept.
        await EngineHttpTests.WaitFor(() => Infos(notices, "Extracting the subtitles").Count > 0, 120);
        (await engine.Client.PostAsync("api/task/stop", null)).EnsureSuccessStatusCode();

        Assert.Equal(["Splitting the audio, part 1", "Splitting the audio, part 2"], Infos(notices, "Splitting"));
        // Only the text before the first comma is compared, which drops the speed that follows it.
        Assert.Contains("Separating the voice: 50%", Infos(notices, "Separating").Select(i => i.Split(',')[0]));
        Assert.False(Directory.Exists(Path.Combine(config.TempPath, task.Hash)));
        // The merged voice file must span the whole 610 s clip, give or take one second.
        var voice = FFMpegCore.FFProbe.Analyse(Path.Combine(config.TempPath, task.Hash + ".voice.wav"));
        Assert.InRange(voice.Duration.TotalSeconds, 609, 611);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task A_fatal_voice_tool_fails_the_task()
    {
        var (task, config) = await _runs.PrepareAsync();
        task.VoiceExtractType = VoiceExtractType.小模型;
        // The fake voice tool only writes a FATAL line to standard error, and the task must fail
        // with the voice-failure message.
        config.ModelDir = FakePluginModelDir("voice", "voice.exe", "#!/bin/sh\necho 'FATAL: out of memory' >&2\n");
        await CreditAsync(task);
        var (result, _) = await _runs.RunToEndAsync(task, config);
        Assert.Equal(TaskState.失败, result.State);
        Assert.StartsWith("Separating or merging the voice failed. Error Id:", result.Info);
    }

    [Fact]
    public async Task Alignment_sets_the_aligned_times_and_writes_the_alignment_files()
    {
        var (task, config) = await _runs.PrepareAsync();
        task.IsSubtitleAlignment = true;
        await CreditAsync(task);
        var (result, notices) = await _runs.RunToEndAsync(task, config);

        Assert.Equal(TaskState.已完成, result.State);
        Assert.All(result.Subtitles, s =>
        {
            // Each aligned start must lie within the subtitle's own span. Each aligned end must
            // lie between the aligned start and the plain end.
            Assert.InRange(s.AlignmentStartTime!.Value, s.StartTime, s.EndTime);
            Assert.InRange(s.AlignmentEndTime!.Value, s.AlignmentStartTime.Value, s.EndTime);
        });
        // All aligned times arrive in one AddAlignmentSubtitle notice, whose data is an array with
        // one item per subtitle.
        var aligned = Assert.Single(Of(notices, "AddAlignmentSubtitle"));
        Assert.Equal(result.Subtitles.Count, aligned.GetArrayLength());
        Assert.NotNull(aligned[0].GetProperty("alignmentEndTime").GetString());
        Assert.Contains("Aligning the timeline: 100%", Infos(notices, "Aligning the timeline:"));
        Assert.Equal(["clip.en.alignment.lrc", "clip.en.alignment.srt", "clip.en.lrc", "clip.en.srt",
            "clip.zh.alignment.lrc", "clip.zh.alignment.srt", "clip.zh.lrc", "clip.zh.srt"], Files(task));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_alignment_that_does_not_match_the_subtitles_fails_the_task(bool fewerSegments)
    {
        var (task, config) = await _runs.PrepareAsync(seconds: 30);
        task.IsSubtitleAlignment = true;
        // With fewerSegments, the script runs the real stub tool and pipes its output through sed.
        // Sed replaces everything from the first "}, {" onward with "}]", leaving a list of one
        // segment; the doubled braces are C# escapes for single ones. Otherwise the script prints
        // one progress line and a single segment whose text is 5000 x characters. Either result
        // must be refused.
        config.ModelDir = FakePluginModelDir("alignment", "main.exe", fewerSegments
            // The tool's list cut to its first segment, which the first subtitle uses up.
            ? $"#!/bin/sh\n\"{ModelDir.Value}/plugin/alignment/main.exe\" \"$@\" | sed 's/}}, {{.*/}}]/'\n"
            : "#!/bin/sh\necho 'Progress:50%...'\necho \"[{'start': 0.0, 'end': 1.0, 'text': '" + new string('x', 5000) + "'}]\"\n");
        await CreditAsync(task);
        var (result, notices) = await _runs.RunToEndAsync(task, config);
        // The mismatch must show up both as the task's Info prefix and inside a Log notice.
        Assert.Equal(TaskState.失败, result.State);
        Assert.StartsWith("Aligning the timeline failed. Error Id:", result.Info);
        Assert.Contains(Of(notices, "Log"), d => d.ToString().Contains("The alignment result does not match the subtitles"));
    }

    [Theory]
    [InlineData("voice", "voice.exe", "echo '10%|x| 1/10 [00:01<00:09, 1.00it/s]' >&2", "Separating")]
    [InlineData("alignment", "main.exe", "echo 'Progress:10%...'", "Aligning the timeline:")]
    public async Task Stop_while_a_plugin_runs_kills_it_and_puts_the_task_back(string folder, string file, string print, string info)
    {
        var (task, config) = await _runs.PrepareAsync();
        task.VoiceExtractType = folder == "voice" ? VoiceExtractType.小模型 : VoiceExtractType.不使用;
        task.IsSubtitleAlignment = folder == "alignment";
        config.ModelDir = FakePluginModelDir(folder, file, $"#!/bin/sh\nfor i in $(seq 100); do {print}; sleep 0.2; done\ntouch \"$0.done\"\n");
        await CreditAsync(task);
        var (hub, notices) = await engine.ConnectAsync();
        await engine.Client.PostAsJsonAsync("api/task/start", new TaskCoreStartRequest { List = [task], Config = config });
        // Stop is sent as soon as the chosen plugin's first progress info arrives, waiting at most
        // 60 s.
        await EngineHttpTests.WaitFor(() => Infos(notices, info).Count > 0, 60);
        (await engine.Client.PostAsync("api/task/stop", null)).EnsureSuccessStatusCode();

        // After stop the task is back in 未运行. A missing ".done" file shows that the script did not
        // run to its end.
        Assert.Equal(TaskState.未运行, TaskCore.GetTasks()[0].State);
        Assert.False(File.Exists(Path.Combine(config.ModelDir, "plugin", folder, file + ".done")));
        await hub.DisposeAsync();
    }
}
