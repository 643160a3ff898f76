using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using BriroNor.Tools.VideoRepair.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.Tools.VideoRepair.Views;

/// <summary>
/// The main window: pick a broken video, optionally a healthy reference, then repair and export.
/// </summary>
public partial class VideoRepairWindow : Window
{
    /// <summary>
    /// Video file types offered by both pickers.
    /// </summary>
    private static readonly FilePickerFileType Videos = new("Videos")
    {
        Patterns = BriroNor.Media.Video.VideoRepairer.Extensions.Select(e => "*" + e).ToArray(),
    };


    /// <summary>
    /// The window's view model.
    /// </summary>
    private VideoRepairViewModel Vm => (VideoRepairViewModel)DataContext!;

    /// <summary>
    /// The drop zone that the window built in code registers in its name scope.
    /// </summary>
    private Border DropZone => this.FindControl<Border>("DropZone")!;


    /// <summary>
    /// Initializes a new <see cref="VideoRepairWindow"/>.
    /// </summary>
    public VideoRepairWindow()
    {
        InitializeComponent();

        this.DropZone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is always offered, whatever is dragged; unusable content is filtered on drop.
            e.DragEffects = DragDropEffects.Copy;
            this.DropZone.Classes.Add("dragover");
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        this.DropZone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => this.DropZone.Classes.Remove("dragover"), RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        // The drop handler sits on the whole window, not only the drop zone, so a file released
        // anywhere over it is accepted.
        this.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        DragDrop.SetAllowDrop(this, true);
    }


    /// <summary>
    /// Opens the native file picker for a video.
    /// </summary>
    /// <param name="title">Picker title.</param>
    /// <returns>The chosen path, or <see langword="null"/>.</returns>
    private async Task<string?> PickVideo(string title)
    {
        var files = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [Videos, FilePickerFileTypes.All],
        });
        // A picked item with no local path gives null, the same as a cancelled picker.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Lets the user pick the broken video.
    /// </summary>
    private async void OnChooseVideoClick(object? sender, RoutedEventArgs e)
    {
        if (await PickVideo("Choose the video that does not play") is { } path)
        {
            await Vm.OpenVideoAsync(path);
        }
    }

    /// <summary>
    /// Lets the user pick a working reference from the same camera.
    /// </summary>
    private async void OnChooseReferenceClick(object? sender, RoutedEventArgs e)
    {
        if (await PickVideo("Choose a video that plays, from the same camera") is { } path)
        {
            await Vm.SetReferenceAsync(path);
        }
    }

    /// <summary>
    /// Lets the user drag a video in.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared here as well because a completed drop does not raise a
        // drag-leave event.
        this.DropZone.Classes.Remove("dragover");

        // Only the first entry that maps to a local path is used; entries without one, such as
        // items from a virtual or remote store, are skipped, and any further files are ignored.
        string? path = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath())
            .FirstOrDefault(p => p is not null);

        // The drop is marked handled before the empty-path check, so even a drop that yields no
        // local file stops routing here.
        e.Handled = true;
        if (path is null)
        {
            return;
        }

        // A dropped file counts as the broken video while selecting, and as the reference only
        // during diagnosis when a reference is asked for; in any other state the drop does
        // nothing.
        if (this.Vm.IsSelect)
        {
            await this.Vm.OpenVideoAsync(path);
        }
        else if (this.Vm.IsDiagnosis && this.Vm.NeedsReference)
        {
            await this.Vm.SetReferenceAsync(path);
        }
    }


    /// <summary>
    /// Lets the user choose where the repaired video is written.
    /// </summary>
    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Save the repaired video in",
            AllowMultiple = false,
        });
        // A chosen folder without a local path leaves the current output folder unchanged.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
        {
            this.Vm.OutputFolder = path;
        }
    }

    /// <summary>
    /// Writes the repair report to a text file.
    /// </summary>
    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        var file = await this.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save report",
            SuggestedFileName = "Video repair report.txt",
            DefaultExtension = "txt",
        });

        // A null file means the save dialog was cancelled, and nothing is written.
        if (file?.TryGetLocalPath() is { } path)
        {
            try
            {
                await File.WriteAllTextAsync(path, this.Vm.BuildReport());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write is shown under the result instead of ending the program.
                this.Vm.ResultNote = "The report could not be saved: " + ex.Message;
            }
        }
    }


    /// <summary>
    /// Shows the licence window.
    /// </summary>
    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        await new LicenseWindow(this.Vm.Licensing).ShowDialog(this);
    }
}
