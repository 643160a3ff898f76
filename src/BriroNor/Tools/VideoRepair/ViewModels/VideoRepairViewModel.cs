/*
 * Drives a four-phase video repair wizard. A chosen file is inspected on a worker thread and its
 * diagnosis is shown as per-track lines, a playable reference video is added when the diagnosis
 * asks for one, an output name is proposed, and the repair runs with progress and cancellation.
 * Step is the single piece of state that picks the visible panel through the IsX flags and the
 * highlighted header phase through OnStepChanged. _diagnosis, ReferencePath and _result carry data
 * from one step to the next, and demo licensing both gates the repair command and caps the output
 * length.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriroNor.Core.Licensing;
using BriroNor.Media.Video;
using BriroNor.UI;
using BriroNor.UI.ViewModels;

namespace BriroNor.Tools.VideoRepair.ViewModels;

public sealed partial class VideoRepairViewModel : ToolShellViewModel
{
    public VideoRepairViewModel(Branding brand, TrialCounter? trial = null)
        : base(brand, ["Choose video", "Check", "Save", "Done"], trial)
    {
        // CanRepair reads DemoUsedUp, but the toolkit re-queries CanExecute only when told, so
        // this handler keeps the repair button's enabled state in line with the demo flag.
        Licensing.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Licensing.DemoUsedUp))
            {
                RepairCommand.NotifyCanExecuteChanged();
            }
        };
    }

    public ObservableCollection<TrackLine> Tracks { get; } = [];

    /// <summary>
    /// Each change to Step raises notifications for all six IsX flags, so bound panels switch
    /// together; OnStepChanged also moves the header highlight.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelect), nameof(IsChecking), nameof(IsDiagnosis),
        nameof(IsSave), nameof(IsWorking), nameof(IsDone))]
    private VideoStep _step;

    [ObservableProperty] private string? _selectError;
    [ObservableProperty] private string _videoPath = "";
    [ObservableProperty] private string _videoInfo = "";
    [ObservableProperty] private string _problemTitle = "";
    [ObservableProperty] private string _problemText = "";
    [ObservableProperty] private bool _isHealthy;

    [ObservableProperty] private bool _needsReference;
    /// <summary>
    /// GoToSave is re-queried whenever the reference changes, so when NeedsReference is set the
    /// button enables as soon as a reference is accepted.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GoToSaveCommand))]
    private string? _referencePath;
    [ObservableProperty] private string _referenceInfo = "";
    [ObservableProperty] private string? _referenceError;

    [ObservableProperty] private string _outputFolder = "";
    [ObservableProperty] private string _outputName = "";
    [ObservableProperty] private string? _saveError;

    [ObservableProperty] private double _workPercent;
    [ObservableProperty] private string _workStatus = "";

    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _warningText = "";
    [ObservableProperty] private bool _resultLimited;
    [ObservableProperty] private string _resultLimitText = "";
    [ObservableProperty] private string _resultNote = "";
    public ObservableCollection<TrackLine> ResultTracks { get; } = [];

    /// <summary>
    /// A new source is created for each repair run; Stop cancels the current one and does nothing
    /// before the first run.
    /// </summary>
    private CancellationTokenSource? _cts;
    private VideoDiagnosis? _diagnosis;
    private VideoRepairResult? _result;

    public bool IsSelect   => Step == VideoStep.Select;
    public bool IsChecking => Step == VideoStep.Checking;
    public bool IsDiagnosis => Step == VideoStep.Diagnosis;
    public bool IsSave     => Step == VideoStep.Save;
    public bool IsWorking  => Step == VideoStep.Working;
    public bool IsDone     => Step == VideoStep.Done;

    [RelayCommand]
    private void Back()
    {
        // Only Diagnosis and Save step back; Select, Checking, Working and Done leave Step
        // unchanged.
        switch (Step)
        {
            case VideoStep.Diagnosis: Step = VideoStep.Select; break;
            case VideoStep.Save:      Step = VideoStep.Diagnosis; break;
        }
    }

    public string VideoName => Path.GetFileName(VideoPath);

    public async Task OpenVideoAsync(string path)
    {
        SelectError = null;

        // A missing file shows only an error, leaving Step and any earlier VideoPath as they were.
        if (!File.Exists(path))
        {
            SelectError = "The file could not be found.";
            return;
        }
        VideoPath = path;
        OnPropertyChanged(nameof(VideoName));
        Step = VideoStep.Checking;

        try
        {
            _diagnosis = await Task.Run(() => VideoRepairer.Inspect(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SelectError = "The video could not be read: " + ex.Message;
            Step = VideoStep.Select;
            return;
        }

        if (!_diagnosis.CanRepair)
        {
            // This tool fixes MOV and MP4. Other containers are somebody else's job.
            SelectError = VideoName + ": " + _diagnosis.Summary + " Choose an MP4 or MOV video.";
            Step = VideoStep.Select;
            return;
        }

        // The result reads as the formatted size, a dot, then the containing folder.
        VideoInfo = Format.Size(_diagnosis.Length) + " · " + Path.GetDirectoryName(path);
        IsHealthy = _diagnosis.Problem == VideoProblem.Intact;
        NeedsReference = _diagnosis.NeedsReference;
        // Any problem other than Intact or Truncated gets the missing-index title.
        ProblemTitle = _diagnosis.Problem switch
        {
            VideoProblem.Intact => "No damage found",
            VideoProblem.Truncated => "The video was cut short",
            _ => "The video's index is missing",
        };
        ProblemText = _diagnosis.Summary;

        Tracks.Clear();
        foreach (var t in _diagnosis.Tracks)
        {
            Tracks.Add(Line(t));
        }

        // A new video drops any reference chosen for the previous one. GoToSave is re-queried
        // because CanGoToSave also depends on _diagnosis and NeedsReference, which do not notify
        // the command themselves.
        ClearReference();
        GoToSaveCommand.NotifyCanExecuteChanged();
        Step = VideoStep.Diagnosis;
    }

    private static TrackLine Line(TrackSummary t)
    {
        // Builds "codec · W × H · duration" and adds a frame count for video tracks. A width of 0
        // omits the size. If only 1200 of 3000 frames are present, the frame part reads "1,200 of
        // 3,000 frames in the file" (N0 uses the current culture's separators).
        var details = new List<string> { t.Codec };
        if (t.Width > 0)
        {
            details.Add($"{t.Width} × {t.Height}");
        }
        details.Add(Format.Duration(TimeSpan.FromSeconds(t.Seconds)));
        if (t.Kind == "Video")
        {
            details.Add(t.FramesInFile < t.Frames
                ? $"{t.FramesInFile:N0} of {t.Frames:N0} frames in the file"
                : $"{t.Frames:N0} frames");
        }
        return new TrackLine(t.Kind, string.Join(" · ", details));
    }

    // ----- reference -----

    public async Task SetReferenceAsync(string path)
    {
        ReferenceError = null;
        try
        {
            var d = await Task.Run(() => VideoRepairer.Inspect(path));
            var v = d.Tracks.FirstOrDefault(t => t.Kind == "Video");
            // A reference is accepted only if it is intact and has a video track. A rejected
            // reference keeps any earlier ReferencePath that was already accepted.
            if (d.Problem != VideoProblem.Intact || v == null)
            {
                ReferenceError = "This video does not play either. Choose one that plays.";
                return;
            }
            ReferencePath = path;
            ReferenceInfo = $"{Path.GetFileName(path)} · {v.Codec} · {v.Width} × {v.Height}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReferenceError = "The video could not be read: " + ex.Message;
        }
    }

    private void ClearReference()
    {
        ReferencePath = null;
        ReferenceInfo = "";
        ReferenceError = null;
    }

    // ----- save destination -----

    private bool CanGoToSave() => _diagnosis != null && (!NeedsReference || ReferencePath != null);

    [RelayCommand(CanExecute = nameof(CanGoToSave))]
    private void GoToSave()
    {
        // GetDirectoryName returns null for a root path, which is when the user's Videos folder is
        // used instead.
        OutputFolder = Path.GetDirectoryName(VideoPath)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var ext = Path.GetExtension(VideoPath);
        var baseName = Path.GetFileNameWithoutExtension(VideoPath) + " (repaired)";
        OutputName = baseName + ext;
        // Tries "clip (repaired).mp4", then "clip (repaired) 2.mp4", "clip (repaired) 3.mp4" and
        // so on until no file with that name exists in OutputFolder.
        int n = 2;
        while (File.Exists(Path.Combine(OutputFolder, OutputName)))
        {
            OutputName = $"{baseName} {n}{ext}";
            n++;
        }
        SaveError = null;
        Licensing.RefreshDemo();
        Step = VideoStep.Save;
    }

    public string OutputPath
    {
        get
        {
            var name = OutputName.Trim();
            var ext = Path.GetExtension(VideoPath);
            // The name is trimmed, and the source extension is added only if the typed name has
            // none. For a .mov source, "holiday" becomes "holiday.mov", while "holiday.mp4" stays
            // as typed.
            return Path.Combine(OutputFolder, Path.HasExtension(name) ? name : name + ext);
        }
    }

    // ----- repair -----

    private bool CanRepair() => !Licensing.DemoUsedUp;

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private async Task RepairAsync()
    {
        SaveError = null;

        // The demo state is checked again at run time because the command's enabled state can be
        // stale. If the demo is used up, the method returns without a message and stays on Save.
        Licensing.RefreshDemo();
        if (Licensing.DemoUsedUp)
        {
            return;
        }
        if (!Directory.Exists(OutputFolder))
        {
            SaveError = "The folder does not exist.";
            return;
        }
        string output;
        // GetFullPath throws on malformed names, which become a user-facing error instead of a
        // failed command.
        try { output = Path.GetFullPath(OutputPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            SaveError = "The file name is not valid.";
            return;
        }
        if (File.Exists(output))
        {
            SaveError = "A file with this name already exists. Choose another name.";
            return;
        }
        // Paths that differ only in letter case are treated as the same file.
        if (string.Equals(output, Path.GetFullPath(VideoPath), StringComparison.OrdinalIgnoreCase))
        {
            SaveError = "The repaired video must be a new file.";
            return;
        }

        // Read the flag on the UI thread; the worker gets a plain bool.
        var isDemo = Licensing.IsDemo;
        // In demo mode the output is capped at 30 seconds; the full version passes null, so there
        // is no cap.
        const int previewLimit = 30;

        Step = VideoStep.Working;
        WorkPercent = 0;
        WorkStatus = NeedsReference ? "Finding the frames in the video…" : "Rebuilding the video…";
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Progress reports a fraction from 0 to 1, so 0.42 shows as 42. When a reference is used,
        // the status text switches at the halfway point.
        var progress = new Progress<double>(p =>
        {
            WorkPercent = 100 * p;
            if (NeedsReference && p >= 0.5)
            {
                WorkStatus = "Writing the repaired video…";
            }
        });

        // Both paths are copied to locals so the worker lambda captures plain strings rather than
        // reading view-model properties off the UI thread.
        var source = VideoPath;
        var reference = ReferencePath;

        try
        {
            // The token goes both to the repair and to Task.Run, so a cancel before the work
            // starts also ends the run.
            _result = await Task.Run(() => VideoRepairer.Repair(source, output, reference, progress, ct,
                maxOutputSeconds: isDemo ? previewLimit : null), ct);

            // A repaired video is the thing the user came for, so it counts as a save.
            if (isDemo)
            {
                // A demo save is recorded only after Repair returns without throwing.
                Licensing.RecordDemoSave();
            }
            ShowResult(_result);
            Step = VideoStep.Done;
        }
        // The token can fire between the last check and Task.Run returning, which
        // makes Task.Run throw TaskCanceledException (an OperationCanceledException).
        // Without this catch the command would end up faulted.
        catch (OperationCanceledException)
        {
            // Both cancellation paths return to Save so the user can change the name and try
            // again.
            SaveError = "Stopped. No file was kept.";
            Step = VideoStep.Save;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            SaveError = ex.Message;
            Step = VideoStep.Save;
        }
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    private void ShowResult(VideoRepairResult r)
    {
        ResultText = r.Method + ". The repaired video is " + Format.Duration(TimeSpan.FromSeconds(r.Seconds)) + " long.";
        ResultTracks.Clear();
        foreach (var t in r.Tracks)
        {
            ResultTracks.Add(Line(t));
        }
        WarningText = string.Join(Environment.NewLine, r.Warnings);
        ResultNote = "Saved as " + r.OutputPath;

        // ResultLimited is true only when some seconds were left out, but the limit text is
        // rebuilt on every result.
        ResultLimited = r.SecondsLeftOut > 0;
        ResultLimitText = $"Free demo: the first {VideoTool.DemoSeconds} seconds were repaired; "
            + $"{Format.Duration(TimeSpan.FromSeconds(r.SecondsLeftOut))} more can be recovered. " + Licensing.FreeSavesText
            + " Buy the full version to repair the whole video.";
    }

    [RelayCommand]
    private void PlayVideo()
    {
        // Playing the video and showing it in its folder both do nothing until a repair has
        // produced _result.
        if (_result != null)
        {
            Shell.Open(_result.OutputPath);
        }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        if (_result != null)
        {
            Shell.ShowInExplorer(_result.OutputPath);
        }
    }

    [RelayCommand]
    private void StartOver()
    {
        // Only the step data is cleared. VideoPath, Tracks, ResultTracks and the result texts stay
        // until the next OpenVideoAsync or ShowResult overwrites them.
        _diagnosis = null;
        _result = null;
        ClearReference();
        Step = VideoStep.Select;
    }

    // ----- report -----

    public string BuildReport()
    {
        var sb = new StringBuilder();
        // Each later line is written only for the stages reached so far, so the report grows from
        // just the video path to a full result with tracks and warnings.
        sb.AppendLine($"{Brand.FullProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Video: {VideoPath}");
        if (_diagnosis != null)
        {
            sb.AppendLine($"Found: {_diagnosis.Summary}");
        }
        if (ReferencePath != null)
        {
            sb.AppendLine($"Reference: {ReferencePath}");
        }
        if (_result != null)
        {
            sb.AppendLine($"Repaired: {_result.OutputPath}");
            sb.AppendLine(ResultText);
            // The report reuses the track lines already shown on screen, so it matches the Done
            // panel exactly.
            foreach (var t in ResultTracks)
            {
                sb.AppendLine($"  {t.Kind}: {t.Details}");
            }
            foreach (var w in _result.Warnings)
            {
                sb.AppendLine("  - " + w);
            }
        }
        return sb.ToString();
    }

    partial void OnStepChanged(VideoStep value)
    {
        // Maps the six steps onto the four header labels. Checking keeps "Choose video" lit,
        // Working keeps "Save" lit while the repair runs, and Done or any other value lights the
        // last label.
        var phase = value switch
        {
            VideoStep.Select or VideoStep.Checking => 0,
            VideoStep.Diagnosis => 1,
            VideoStep.Save or VideoStep.Working => 2,
            _ => 3,
        };
        HighlightStep(phase);
    }
}
