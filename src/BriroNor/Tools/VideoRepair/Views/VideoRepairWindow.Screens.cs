/*
 * Builds the whole Video Repair window in code instead of markup: a fixed 264-pixel sidebar column
 * next to one grid cell where six screens lie on top of each other. Every screen is a control tree
 * whose texts, lists, commands and IsVisible are bound by path to the window's DataContext. Which
 * screen shows, and what it says, is therefore decided by the view model's flags and properties.
 * Shared builders such as Page, ErrorBanner, IconBadge and MakeIcon keep the layout uniform.
 * Colours come either from the static brushes or from live resource bindings made through
 * UseResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BriroNor.Tools.VideoRepair.ViewModels;
using BriroNor.UI.Views;

namespace BriroNor.Tools.VideoRepair.Views;

/// <summary>The Video Repair window: choose → check → details → output → repair → done.
/// Each screen's visibility follows the view model.</summary>
public partial class VideoRepairWindow : Window
{
    /// <summary>
    /// Immutable brushes that every control on every screen can share; unlike the resource-bound
    /// colours, these never follow a resource or theme change.
    /// </summary>
    private static readonly IBrush White = new ImmutableSolidColorBrush(0xFFFFFFFF);
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(0xFFB42318);
    private static readonly IBrush ErrorBackground = new ImmutableSolidColorBrush(0xFFFEF3F2);

    /// <summary>
    /// Sets the size limits, binds the background to PageBrush, builds the sidebar and the stacked
    /// screens, then installs and completes the name scope. The order matters: BuildChooseScreen
    /// registers into names, so the scope must exist before the screens are built and be completed
    /// only after all of them are. The screens share one grid cell, so which one is seen depends on
    /// which of IsSelect, IsChecking, IsDiagnosis, IsSave, IsWorking or IsDone is true.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 1180;
        Height = 780;
        MinWidth = 980;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseResource(this, BackgroundProperty, "PageBrush");

        var names = new NameScope();
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("264,*") };
        UseResource(root, Panel.BackgroundProperty, "PageBrush");
        Content = root;

        var sidebar = new Sidebar();
        Grid.SetColumn(sidebar, 0);
        root.Children.Add(sidebar);

        var screens = new Grid();
        Grid.SetColumn(screens, 1);
        root.Children.Add(screens);
        screens.Children.Add(BuildChooseScreen(names));
        screens.Children.Add(BuildCheckingScreen());
        screens.Children.Add(BuildDetailsScreen());
        screens.Children.Add(BuildOutputScreen());
        screens.Children.Add(BuildRepairingScreen());
        screens.Children.Add(BuildDoneScreen());

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    // ---------- screen 1: pick or drop the damaged video ----------
    private Control BuildChooseScreen(NameScope names)
    {
        // Bound to the current step's label, as on the later screens.
        var eyebrow = WithBinding(new TextBlock { Classes = { "eyebrow" } },
            TextBlock.TextProperty, "Wizard.CurrentStep.Label");

        var chooseButton = new Button
        {
            Classes = { "primary" },
            Content = "Choose video…",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        chooseButton.Click += OnChooseVideoClick;

        var formats = new TextBlock
        {
            Text = "MP4 · MOV · M4V · 3GP — phones, GoPro, drones, dashcams and cameras",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
        };
        // Bound rather than assigned, so the text colour follows AccentBrush whenever that
        // resource is replaced.
        UseResource(formats, TextBlock.ForegroundProperty, "AccentBrush");

        // The Name property and the registration below both use "DropZone", so the control can be
        // looked up under that name through the window's scope.
        var dropZone = new Border
        {
            Name = "DropZone",
            Classes = { "dropzone" },
            Background = White,
            BorderBrush = new ImmutableSolidColorBrush(0xFFCDD5DF),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 14,
                Children =
                {
                    IconBadge("IconVideo", 64, 16, 32, HorizontalAlignment.Center),
                    new TextBlock
                    {
                        Text = "Drag and drop the video here",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                    },
                    new TextBlock
                    {
                        Text = "or",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Classes = { "muted" },
                    },
                    chooseButton,
                    formats,
                },
            },
        };
        // The window allows drops as well, and its drop handler takes a file dropped anywhere on it.
        DragDrop.SetAllowDrop(dropZone, true);
        // Adds the drop zone to the scope that InitializeComponent later sets on the window and
        // completes.
        names.Register("DropZone", dropZone);

        // Shown while IsSelect is true; its content is capped at 860 pixels wide and, like every
        // page, scrolls when the window is too short.
        return Page("IsSelect", 860,
            eyebrow,
            new TextBlock { Classes = { "h1" }, Text = "Which video does not play?" },
            new TextBlock
            {
                Classes = { "muted" },
                FontSize = 14.5,
                TextWrapping = TextWrapping.Wrap,
                Text = "Choose an MP4 or MOV video that will not open, stops early or shows an error: a file cut short while copying or downloading, or a recording stopped by an empty battery, a crash or a removed card. The video is only read, never changed.",
            },
            dropZone,
            ErrorBanner("SelectError", 760),
            new WrapPanel
            {
                Margin = new Thickness(0, 14, 0, 0),
                ItemSpacing = 10,
                LineSpacing = 10,
                Children =
                {
                    Pill("IconShield", "The damaged video is never changed"),
                    Pill("IconVideo", "H.264 · HEVC · picture for picture, no re-encoding"),
                    Pill("IconOffline", "Works offline, nothing is uploaded"),
                },
            });
    }

    // ---------- checking the chosen video ----------
    private Control BuildCheckingScreen()
    {
        // Fixed width, so a long VideoName is cut with an ellipsis instead of widening the panel.
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 18,
            Width = 480,
            Children =
            {
                IconBadge("IconSearch", 64, 16, 30, HorizontalAlignment.Center),
                WithBinding(new TextBlock
                {
                    Classes = { "h2" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }, TextBlock.TextProperty, "VideoName"),
                new ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                },
                new TextBlock
                {
                    Text = "Checking the video…",
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
        // Not wrapped in Page: the panel is centred in the screen area instead of left-aligned,
        // has no scroll viewer, and shows while IsChecking is true.
        return WithBinding(panel, Visual.IsVisibleProperty, "IsChecking");
    }

    // ---------- screen 2: what was found, optional working video ----------
    private Control BuildDetailsScreen()
    {
        // Passing null keeps the Border's default horizontal alignment, since the badge sits in an
        // Auto grid column sized to it.
        var fileBadge = IconBadge("IconVideo", 44, 10, 22, null);
        fileBadge.Margin = new Thickness(0, 0, 14, 0);

        // The name and VideoInfo lines trim with an ellipsis instead of wrapping, so a long file
        // name stays on one line.
        var fileText = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                WithBinding(new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 15,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }, TextBlock.TextProperty, "VideoName"),
                WithBinding(new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }, TextBlock.TextProperty, "VideoInfo"),
            },
        };
        // Column 1 is the star column of the Auto,* grid while the badge stays in column 0, so the
        // text gets the remaining width and its trimming has a finite width to cut at.
        Grid.SetColumn(fileText, 1);

        // Card with the file lines, the ProblemText description and one row per item in Tracks,
        // each drawn by the same track-line template the done screen uses for ResultTracks.
        var fileCard = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children = { fileBadge, fileText },
                    },
                    WithBinding(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        LineHeight = 21,
                    }, TextBlock.TextProperty, "ProblemText"),
                    WithBinding(new ItemsControl
                    {
                        ItemTemplate = CreateTrackLineTemplate(),
                    }, ItemsControl.ItemsSourceProperty, "Tracks"),
                },
            },
        };

        var chooseReference = new Button
        {
            Classes = { "secondary" },
            Content = "Choose working video…",
        };
        chooseReference.Click += OnChooseReferenceClick;

        // Text and visibility are both bound to ReferenceError on the same TextBlock: null hides
        // it and any other value shows it. An empty string counts as non-null and keeps the line
        // visible but blank, unlike the done screen's warning, which uses IsNotNullOrEmpty.
        var referenceError = WithBinding(
            WithBinding(new TextBlock
            {
                Foreground = ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.TextProperty, "ReferenceError"),
            Visual.IsVisibleProperty, "ReferenceError", ObjectConverters.IsNotNull);

        // The whole working-video card shows only while NeedsReference is true. ReferenceInfo sits
        // in a horizontal StackPanel, which offers its children unlimited width, so its 520
        // MaxWidth is what lets the ellipsis trimming take effect.
        var referenceCard = WithBinding(new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "A working video from the same camera",
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 15,
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Choose any video that plays and was recorded with the same phone or camera and the same settings (resolution, frame rate, HDR or not). Its settings are used to rebuild this video; it is not changed and nothing of it is copied into the result.",
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            chooseReference,
                            WithBinding(new TextBlock
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxWidth = 520,
                            }, TextBlock.TextProperty, "ReferenceInfo"),
                        },
                    },
                    referenceError,
                },
            },
        }, Visual.IsVisibleProperty, "NeedsReference");

        // Like every command-bound button here, its enabled state follows the command's
        // CanExecute, so the view model decides when the user may move on.
        var next = WithBinding(new Button
        {
            Classes = { "primary" },
            Content = IconLabel("IconRepair", "Next: repair"),
        }, Button.CommandProperty, "GoToSaveCommand");

        // Shown while IsDiagnosis is true; the heading comes from ProblemTitle instead of a fixed
        // string.
        return Page("IsDiagnosis", 820,
            WithBinding(new TextBlock { Classes = { "eyebrow" } },
                TextBlock.TextProperty, "Wizard.CurrentStep.Label"),
            WithBinding(new TextBlock { Classes = { "h1" } },
                TextBlock.TextProperty, "ProblemTitle"),
            fileCard,
            referenceCard,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { BackButton(), next },
            });
    }

    // ---------- screen 3: where to save ----------
    private Control BuildOutputScreen()
    {
        var changeFolder = new Button
        {
            Classes = { "secondary" },
            Content = "Change…",
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Column 1 is Auto, so the button keeps its natural width and the folder TextBox fills the
        // rest of the row.
        Grid.SetColumn(changeFolder, 1);
        changeFolder.Click += OnChooseFolderClick;

        // TextBox.Text binds two-way by default in Avalonia, so what the user types in the folder
        // or file-name box is written back to OutputFolder and OutputName.
        var settings = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0, 8, 0, 0),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Folder", FontWeight = FontWeight.SemiBold },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            WithBinding(new TextBox(), TextBox.TextProperty, "OutputFolder"),
                            changeFolder,
                        },
                    },
                    new TextBlock
                    {
                        Text = "File name",
                        FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 6, 0, 0),
                    },
                    WithBinding(new TextBox(), TextBox.TextProperty, "OutputName"),
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "The repaired video is a new file; the damaged one stays as it is.",
                    },
                },
            },
        };

        // Top alignment keeps the 22-pixel info icon beside the title line when the notice text
        // wraps over several lines.
        var info = MakeIcon("IconInfo", 22);
        UseResource(info, PathIcon.ForegroundProperty, "AccentBrush");
        info.Margin = new Thickness(0, 0, 14, 0);
        info.VerticalAlignment = VerticalAlignment.Top;

        var noticeText = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                WithBinding(new TextBlock { FontWeight = FontWeight.SemiBold },
                    TextBlock.TextProperty, "TrialNotice.Title"),
                WithBinding(new TextBlock
                {
                    Classes = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                }, TextBlock.TextProperty, "TrialNotice.Text"),
            },
        };
        Grid.SetColumn(noticeText, 1);

        // The third column is Auto, so the button keeps its size and the wrapping text in the star
        // column gives way.
        var buy = BuyButton();
        Grid.SetColumn(buy, 2);
        buy.VerticalAlignment = VerticalAlignment.Center;
        buy.Margin = new Thickness(14, 0, 0, 0);

        var notice = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { info, noticeText, buy },
            },
        };
        UseResource(notice, Border.BackgroundProperty, "AccentSoftBrush");
        // The result of WithBinding is not needed, because the call binds notice in place, so it
        // shows only while TrialNotice.IsVisible is true. Dotted paths such as TrialNotice.Title
        // read properties of the object held in TrialNotice.
        WithBinding(notice, Visual.IsVisibleProperty, "TrialNotice.IsVisible");

        var repair = WithBinding(new Button
        {
            Classes = { "primary" },
            Content = "Repair video",
        }, Button.CommandProperty, "RepairCommand");

        // Shown while IsSave is true; the SaveError banner appears between the trial notice and
        // the buttons only while its message is non-null.
        return Page("IsSave", 780,
            WithBinding(new TextBlock { Classes = { "eyebrow" } },
                TextBlock.TextProperty, "Wizard.CurrentStep.Label"),
            new TextBlock { Classes = { "h1" }, Text = "Where should the repaired video be saved?" },
            settings,
            notice,
            ErrorBanner("SaveError", 680),
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { BackButton(), repair },
            });
    }

    // ---------- the repair running ----------
    private Control BuildRepairingScreen()
    {
        var stop = WithBinding(new Button
        {
            Classes = { "secondary" },
            Content = "Stop",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        }, Button.CommandProperty, "StopCommand");

        // A fixed 560-pixel column, centred like the checking screen and shown while IsWorking is
        // true. The progress bar keeps ProgressBar's default 0 to 100 range, so WorkPercent is
        // read directly as a percentage: 42 fills 42 percent of the bar.
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            Width = 560,
            Children =
            {
                IconBadge("IconRepair", 64, 16, 30, HorizontalAlignment.Center),
                new TextBlock
                {
                    Classes = { "h1" },
                    Text = "Repairing…",
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                WithBinding(new ProgressBar
                {
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                }, ProgressBar.ValueProperty, "WorkPercent"),
                WithBinding(new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 15,
                }, TextBlock.TextProperty, "WorkStatus"),
                WithBinding(new TextBlock
                {
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }, TextBlock.TextProperty, "VideoName"),
                stop,
            },
        };
        return WithBinding(panel, Visual.IsVisibleProperty, "IsWorking");
    }

    // ---------- done ----------
    private Control BuildDoneScreen()
    {
        // A 64-pixel border with corner radius 32, half its size, makes the badge round; the tick
        // and its background follow the OkBrush and OkSoftBrush resources.
        var check = MakeIcon("IconCheck", 36);
        UseResource(check, PathIcon.ForegroundProperty, "OkBrush");
        var okBadge = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = check,
        };
        UseResource(okBadge, Border.BackgroundProperty, "OkSoftBrush");

        // Summary card: ResultText, then one row per ResultTracks item drawn with the shared
        // track-line template, then ResultNote in small muted text.
        var result = new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    WithBinding(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14.5,
                        LineHeight = 22,
                    }, TextBlock.TextProperty, "ResultText"),
                    WithBinding(new ItemsControl
                    {
                        ItemTemplate = CreateTrackLineTemplate(),
                    }, ItemsControl.ItemsSourceProperty, "ResultTracks"),
                    WithBinding(new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    }, TextBlock.TextProperty, "ResultNote"),
                },
            },
        };

        // Shown only when WarningText has at least one character; both null and an empty string
        // hide it.
        var health = WithBinding(new Border
        {
            Classes = { "health" },
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Child = WithBinding(new TextBlock { TextWrapping = TextWrapping.Wrap },
                TextBlock.TextProperty, "WarningText"),
        }, Visual.IsVisibleProperty, "WarningText", StringConverters.IsNotNullOrEmpty);

        var buy = BuyButton();
        Grid.SetColumn(buy, 1);
        buy.Margin = new Thickness(12, 0, 0, 0);

        // The limit text fills the star column and the buy button sits in the Auto column 1 beside
        // it.
        var trial = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    WithBinding(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                    }, TextBlock.TextProperty, "ResultLimitText"),
                    buy,
                },
            },
        };
        UseResource(trial, Border.BackgroundProperty, "AccentSoftBrush");
        // Only visibility is bound here. The text comes from ResultLimitText on the child.
        WithBinding(trial, Visual.IsVisibleProperty, "ResultLimited");

        var saveReport = new Button
        {
            Classes = { "secondary" },
            Content = "Save report…",
        };
        saveReport.Click += OnSaveReportClick;

        // Shown while IsDone is true. The buttons run left to right as listed: three of them are
        // command-bound, and Save report works through its Click handler.
        return Page("IsDone", 780,
            okBadge,
            new TextBlock { Classes = { "h1" }, Text = "Video repaired" },
            result,
            health,
            trial,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    WithBinding(new Button
                    {
                        Classes = { "primary" },
                        Content = IconLabel("IconPlay", "Play video"),
                    }, Button.CommandProperty, "PlayVideoCommand"),
                    WithBinding(new Button
                    {
                        Classes = { "secondary" },
                        Content = "Show in folder",
                    }, Button.CommandProperty, "ShowInFolderCommand"),
                    saveReport,
                    WithBinding(new Button
                    {
                        Classes = { "secondary" },
                        Content = "Repair another",
                    }, Button.CommandProperty, "StartOverCommand"),
                },
            });
    }

    // ---------- shared pieces ----------
    private static ScrollViewer Page(string visiblePath, double maxWidth, params Control[] children)
    {
        // Left-aligned column with fixed margins of 52 and 48 pixels. MaxWidth caps the line
        // length on wide windows, so the choose page stops at 860 pixels even when the screen area
        // is much wider.
        var panel = new StackPanel
        {
            Margin = new Thickness(52, 48, 52, 48),
            MaxWidth = maxWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 14,
        };
        panel.Children.AddRange(children);
        // The ScrollViewer, not the panel, carries the visibility binding, so a hidden page takes
        // no space in the shared grid cell.
        return WithBinding(new ScrollViewer { Content = panel }, Visual.IsVisibleProperty, visiblePath);
    }

    /// <summary>
    /// Builds an alert row whose text and visibility are both bound to one message path: null hides
    /// the whole banner, and any other value shows it with that text.
    /// </summary>
    private Border ErrorBanner(string messagePath, double maxWidth)
    {
        var alert = MakeIcon("IconAlert", 18);
        alert.Foreground = ErrorBrush;
        // The message sits in a horizontal StackPanel, which measures with unlimited width.
        // MaxWidth gives the text a limit to wrap at, for instance 760 on the choose screen.
        var message = WithBinding(new TextBlock
        {
            Foreground = ErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = maxWidth,
        }, TextBlock.TextProperty, messagePath);
        return WithBinding(new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Background = ErrorBackground,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { alert, message },
            },
        }, Visual.IsVisibleProperty, messagePath, ObjectConverters.IsNotNull);
    }

    /// <summary>
    /// The icon gets no size from MakeIcon here, so its dimensions are left to styling or
    /// PathIcon's defaults.
    /// </summary>
    private Border Pill(string iconKey, string text) => new()
    {
        Classes = { "pill" },
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { MakeIcon(iconKey), new TextBlock { Text = text } },
        },
    };

    /// <summary>
    /// Square badge: boxSize sets both sides, radius the corners and iconSize the glyph. For
    /// example 64, 16 and 32 give a rounded 64-pixel square with a 32-pixel icon inside.
    /// </summary>
    private Border IconBadge(string key, double boxSize, double radius, double iconSize, HorizontalAlignment? alignment)
    {
        var badge = new Border
        {
            Classes = { "iconbadge" },
            Width = boxSize,
            Height = boxSize,
            CornerRadius = new CornerRadius(radius),
            Child = MakeIcon(key, iconSize),
        };
        // Set only when a value is given; null leaves the Border's default alignment untouched.
        if (alignment is { } a) badge.HorizontalAlignment = a;
        return badge;
    }

    private StackPanel IconLabel(string iconKey, string text)
    {
        var icon = MakeIcon(iconKey, 16);
        // Painted with the static White brush, not a resource, so the icon does not follow
        // resource changes; both callers place it inside primary buttons.
        icon.Foreground = White;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { icon, new TextBlock { Text = text } },
        };
    }

    /// <summary>
    /// A new button on every call, because a control can have only one parent; the details and
    /// output screens each place one, and both are bound to BackCommand.
    /// </summary>
    private static Button BackButton() => WithBinding(new Button
    {
        Classes = { "secondary" },
        Content = "Back",
    }, Button.CommandProperty, "BackCommand");

    /// <summary>
    /// Each call builds its own button with its own Click subscription, so the output screen's
    /// trial notice and the done screen can each hold one.
    /// </summary>
    private Button BuyButton()
    {
        var buy = new Button
        {
            Classes = { "primary" },
            Content = "Buy full version",
        };
        buy.Click += OnLicenseClick;
        return buy;
    }

    /// <summary>
    /// With no size, Width and Height stay unset; a value sets both, so 18 gives an 18 by 18 icon.
    /// Data is null when the key is not found, and the icon then has no shape.
    /// </summary>
    private PathIcon MakeIcon(string key, double? size = null)
    {
        var icon = new PathIcon { Data = FindIcon(key) };
        if (size is { } s)
        {
            icon.Width = s;
            icon.Height = s;
        }
        return icon;
    }

    /// <summary>
    /// Searches from this window first, through its own and ancestor resources, then the
    /// application. Because == binds before ||, the application lookup runs only when the first
    /// fails and counts only when it returns true. A missing Application.Current yields null, which
    /// is not true. A found value that is not a Geometry also ends as null.
    /// </summary>
    private Geometry? FindIcon(string key) =>
        this.TryFindResource(key, out var value) || Application.Current?.TryFindResource(key, out value) == true
            ? value as Geometry
            : null;

    /// <summary>
    /// Binds property to path on the target's DataContext, with an optional converter, then returns
    /// the same target. This lets a call wrap a constructor inline, or be nested to bind a second
    /// property, as the reference error line does.
    /// </summary>
    private static T WithBinding<T>(T target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path) { Converter = converter });
        return target;
    }

    /// <summary>
    /// Binds to the resource's observable instead of reading the value once, so the property tracks
    /// whatever resource the key currently resolves to, including later changes.
    /// </summary>
    private static void UseResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
