/*
 * Drives VideoRepairViewModel through whole runs on real clips that are cut short in a temporary
 * folder of each test's own. The tests check which screen is shown, the wizard step marked
 * current, the error texts and the demo counter. Every view model gets its own counter file, so
 * the free-repairs count starts from a known value. SaveScreenFor is the shared path for
 * recordings that lack an index: open the recording, give a working reference, then move on to the
 * save screen.
 */
using System.Buffers.Binary;
using Avalonia.Headless.XUnit;
using BriroNor.Core.Licensing;
using BriroNor.Tools.VideoRepair;
using BriroNor.Tools.VideoRepair.ViewModels;
using BriroNor.UI;
using Xunit;

namespace BriroNor.Tests.App;

/// <summary>The jobs of the window's view model, from choosing a video to the done screen.</summary>
public sealed class VideoRepairViewModelTests
{
    /// <summary>
    /// Cut clips, outputs and the counter all land in this folder, so the last test can list the
    /// folder's exact contents.
    /// </summary>
    private readonly string _folder = Clips.NewFolder();

    /// <summary>A view model as the program makes it, with a demo counter file of the test's own.</summary>
    private VideoRepairViewModel NewViewModel(int savesUsed = 0)
    {
        var counter = Path.Combine(_folder, "counter.trial");
        // The number of saves already used is written as text before the counter reads it; with
        // savesUsed 2, one free repair is left.
        File.WriteAllText(counter, savesUsed.ToString());
        return new VideoRepairViewModel(Branding.Load(VideoTool.Info), new TrialCounter("video", counter));
    }

    /// <summary>Opens a recording whose index is missing, chooses the working video and goes on to
    /// the save screen.</summary>
    private async Task<VideoRepairViewModel> SaveScreenFor(string recording, string reference)
    {
        var vm = NewViewModel();
        await vm.OpenVideoAsync(recording);
        await vm.SetReferenceAsync(Clips.Path(reference));
        vm.GoToSaveCommand.Execute(null);
        return vm;
    }

    [AvaloniaFact]
    public async Task CutShortVideo_IsChecked_Repaired_Reported_AndStartedOver()
    {
        var vm = NewViewModel();
        // Cutting the faststart clip at 60% keeps its index, which comes first in the file, so the
        // file is diagnosed as cut short and not as missing its index.
        var cut = Clips.Cut("h264-faststart.mp4", 0.6, _folder, "clip.mp4");
        var nextRechecked = false;
        // Records whether the command re-raised CanExecuteChanged when the diagnosis arrived, so
        // that bound controls can enable themselves.
        vm.GoToSaveCommand.CanExecuteChanged += (_, _) => nextRechecked = true;

        await vm.OpenVideoAsync(cut);
        Assert.True(vm.IsDiagnosis);
        Assert.True(nextRechecked);
        Assert.Equal("Check", vm.Wizard.CurrentStep.Name);
        Assert.Equal("The video was cut short", vm.ProblemTitle);
        // The detail line lists the codec, the size, the duration in m:ss, and how many of the
        // indexed frames the shortened file still holds.
        Assert.Matches(@"^H\.264 · \d+ × \d+ · \d+:\d\d · [\d,]+ of [\d,]+ frames in the file$",
            vm.Tracks.Single(t => t.Kind == "Video").Details);
        Assert.Contains(vm.Tracks, t => t.Kind == "Audio");

        vm.GoToSaveCommand.Execute(null);
        Assert.Equal("clip (repaired).mp4", vm.OutputName);
        await vm.RepairCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone);
        var output = Path.Combine(_folder, "clip (repaired).mp4");
        Assert.True(File.Exists(output));
        Assert.Contains(output, vm.ResultNote);
        Assert.Equal(2, vm.ResultTracks.Count);
        // One successful repair spends one of the three free saves.
        Assert.Equal("2 of 3 free repairs left.", vm.Licensing.FreeSavesText);
        var report = vm.BuildReport();
        Assert.Contains("Video: " + cut, report);
        Assert.Contains("Repaired: " + output, report);
        Assert.Contains("  Video: H.264", report);

        // Starting over keeps the chosen video in the report but drops the lines about the repair
        // result.
        vm.StartOverCommand.Execute(null);
        Assert.True(vm.IsSelect);
        Assert.Contains("Video: " + cut, vm.BuildReport());
        Assert.DoesNotContain("Repaired:", vm.BuildReport());
    }

    [AvaloniaFact]
    public async Task FileThatIsNoVideo_OrIsGone_StaysOnChooseScreen()
    {
        var vm = NewViewModel();
        var text = Path.Combine(_folder, "notes.mp4");
        // A text file with an .mp4 name is refused; the error starts with the file name and ends
        // with the advice.
        File.WriteAllText(text, "This is a text file, not a video at all.");

        await vm.OpenVideoAsync(text);
        Assert.True(vm.IsSelect);
        Assert.StartsWith("notes.mp4: ", vm.SelectError);
        Assert.EndsWith(" Choose an MP4 or MOV video.", vm.SelectError);

        await vm.OpenVideoAsync(Path.Combine(_folder, "gone.mp4"));
        Assert.True(vm.IsSelect);
        Assert.Equal("The file could not be found.", vm.SelectError);
    }

    [AvaloniaFact]
    public async Task MissingIndex_WaitsForAWorkingVideo_ThenGoesToSave()
    {
        var vm = NewViewModel();
        // h264.mp4 keeps its index at the end, so this cut leaves no index; the model asks for a
        // reference video and Next stays disabled.
        var recording = Clips.Cut("h264.mp4", 0.7, _folder, "clip.mp4");
        await vm.OpenVideoAsync(recording);
        Assert.True(vm.NeedsReference);
        Assert.False(vm.GoToSaveCommand.CanExecute(null));

        await vm.SetReferenceAsync(recording);
        Assert.Equal("This video does not play either. Choose one that plays.", vm.ReferenceError);
        Assert.False(vm.GoToSaveCommand.CanExecute(null));

        await vm.SetReferenceAsync(Clips.Path("h264-faststart.mp4"));
        Assert.Null(vm.ReferenceError);
        Assert.Matches(@"^h264-faststart\.mp4 · H\.264 · \d+ × \d+$", vm.ReferenceInfo);
        Assert.True(vm.GoToSaveCommand.CanExecute(null));

        // A free name is chosen beside the video, and Back returns one screen at a time.
        File.WriteAllText(Path.Combine(_folder, "clip (repaired).mp4"), "");
        // "clip (repaired).mp4" already exists, so the output gets " 2" before its extension and
        // stays in the source's own folder.
        vm.GoToSaveCommand.Execute(null);
        Assert.True(vm.IsSave);
        Assert.Equal(_folder, vm.OutputFolder);
        Assert.Equal("clip (repaired) 2.mp4", vm.OutputName);
        Assert.Equal("Save", vm.Wizard.CurrentStep.Name);
        Assert.True(vm.TrialNotice.IsVisible);
        Assert.Equal("3 of 3 free repairs left.", vm.TrialNotice.Title);
        Assert.Equal(VideoTool.Info.DemoDescription, vm.TrialNotice.Text);

        // Two Back steps go from save to diagnosis to select, and only step one keeps the current
        // mark.
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsDiagnosis);
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsSelect);
        Assert.Equal("Choose video", vm.Wizard.CurrentStep.Name);
        Assert.True(vm.Wizard.Steps[0].IsCurrent);
        Assert.False(vm.Wizard.Steps[2].IsCurrent);
    }

    [AvaloniaFact]
    public async Task MissingIndex_IsRebuilt_WithTheSoundWarning()
    {
        var vm = await SaveScreenFor(Clips.Cut("h264.mp4", 0.7, _folder, "clip.mp4"), "h264-faststart.mp4");

        await vm.RepairCommand.ExecuteAsync(null);

        // SaveError is passed as the failure message, so a refused repair reports why.
        Assert.True(vm.IsDone, vm.SaveError);
        Assert.Contains("frames", vm.ResultText);
        Assert.Contains("sound", vm.WarningText);
        Assert.Single(vm.ResultTracks);
    }

    [AvaloniaFact]
    public async Task ReferenceOfTheOtherCodec_EndsOnSaveScreen_WithNoFile()
    {
        // An HEVC reference for an H.264 recording makes the repair fail. The model stays on the
        // save screen, writes no output and spends no free save.
        var vm = await SaveScreenFor(Clips.Cut("h264.mp4", 0.7, _folder, "clip.mp4"), "hevc.mov");

        await vm.RepairCommand.ExecuteAsync(null);

        Assert.True(vm.IsSave);
        Assert.False(string.IsNullOrEmpty(vm.SaveError));
        Assert.False(File.Exists(vm.OutputPath));
        Assert.Equal("3 of 3 free repairs left.", vm.Licensing.FreeSavesText);
    }

    [AvaloniaFact]
    public async Task Demo_RepairsThirtySeconds_AndRefusesAfterTheThirdSave()
    {
        // With two of three saves used, this repair is the last one the demo allows, and the demo
        // limit cuts the output to 0:30.
        var vm = NewViewModel(savesUsed: 2);
        await vm.OpenVideoAsync(Clips.Path("h264-faststart.mp4"));
        Assert.Equal("No damage found", vm.ProblemTitle);
        vm.GoToSaveCommand.Execute(null);
        // Sets the test folder as the destination so the output does not land beside the shared
        // clip.
        vm.OutputFolder = _folder;
        Assert.True(vm.RepairCommand.CanExecute(null));

        await vm.RepairCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone, vm.SaveError);
        Assert.Contains("0:30 long", vm.ResultText);
        Assert.True(vm.ResultLimited);
        Assert.Contains("more can be recovered", vm.ResultLimitText);
        Assert.Contains("used up", vm.ResultLimitText);
        Assert.True(vm.Licensing.DemoUsedUp);
        Assert.False(vm.RepairCommand.CanExecute(null));
        Assert.Equal("The 3 free repairs are used up.", vm.TrialNotice.Title);
    }

    [AvaloniaFact]
    public async Task Stop_ReturnsToSaveScreen_AndKeepsNoFile()
    {
        // A recording whose mdat runs to the end of the file, with noise after its frames: the search
        // for frames lasts long enough to be stopped.
        var recording = Clips.Cut("h264.mp4", 0.7, _folder, "clip.mp4");
        var bytes = File.ReadAllBytes(recording);
        // Zeroing the 32-bit size in front of "mdat" makes the box run to the end of the file, so
        // the 16 MiB of random bytes added below is searched for frames as well.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(bytes.AsSpan().IndexOf("mdat"u8) - 4), 0);
        var noise = new byte[16 << 20];
        new Random(1).NextBytes(noise);
        File.WriteAllBytes(recording, [.. bytes, .. noise]);
        var vm = await SaveScreenFor(recording, "h264-faststart.mp4");

        // The task is kept and not awaited, so Stop runs while the repair is still working;
        // awaiting it afterwards shows the end state.
        var repair = vm.RepairCommand.ExecuteAsync(null);
        Assert.True(vm.IsWorking);
        vm.StopCommand.Execute(null);
        await repair;

        Assert.True(vm.IsSave);
        Assert.Equal("Stopped. No file was kept.", vm.SaveError);
        Assert.False(File.Exists(vm.OutputPath));
        Assert.Equal("3 of 3 free repairs left.", vm.Licensing.FreeSavesText);
    }

    [AvaloniaFact]
    public async Task SaveScreen_RefusesBadDestinations_WithoutWriting()
    {
        var vm = NewViewModel();
        var cut = Clips.Cut("h264-faststart.mp4", 0.6, _folder, "clip.mp4");
        await vm.OpenVideoAsync(cut);
        vm.GoToSaveCommand.Execute(null);

        // Each attempt sets the folder and the name, runs Repair, requires that the model stayed
        // on the save screen, and returns the error it shows.
        async Task<string?> Try(string folder, string name)
        {
            vm.OutputFolder = folder;
            vm.OutputName = name;
            await vm.RepairCommand.ExecuteAsync(null);
            Assert.True(vm.IsSave);
            return vm.SaveError;
        }

        Assert.Equal("The folder does not exist.", await Try(Path.Combine(_folder, "gone"), "out.mp4"));
        Assert.Equal("The file name is not valid.", await Try(_folder, "bad\0name.mp4"));
        File.WriteAllText(Path.Combine(_folder, "taken.mp4"), "");
        Assert.Equal("A file with this name already exists. Choose another name.", await Try(_folder, "taken.mp4"));
        // "CLIP.MP4" differs from the source only in case, yet it gets the source-file message and
        // not the "already exists" one.
        Assert.Equal("The repaired video must be a new file.", await Try(_folder, "CLIP.MP4"));
        // Only the source, the counter and the file made beforehand remain, so no refused attempt
        // wrote anything.
        Assert.Equal(["clip.mp4", "counter.trial", "taken.mp4"],
            Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }
}
