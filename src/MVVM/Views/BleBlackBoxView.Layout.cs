/*
 * Builds the black box screen's whole visual tree in code and hangs it under a single root grid.
 * The grid stacks three layers: the main card, an alternate fullscreen analyze card, and a busy
 * overlay. Every control reads its data and commands through name-based ReflectionBinding against
 * the inherited DataContext. All visible wording comes from an indexer binding on the "Lang"
 * resource, which is looked up once and handed to every builder. Most visibility is driven by
 * view-model flags: the card and the fullscreen card swap on IsAnalyzeFullscreen, and the download
 * and analyze panels share one row and swap on IsDownloadMode and IsAnalyzeMode. The chart segment
 * template is registered before any segments view looks it up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValraDor.MVVM.Views
{
    public partial class BleBlackBoxView : UserControl
    {
        private void BuildLayout()
        {
            ((ResourceDictionary)Resources).AddDeferred("BlackBoxChartSegmentTemplate", XamlClosure_4.Build_1);
            // Resolved once here and passed down, so every localized binding in the tree shares
            // the same source object; it is null if neither the view nor the application defines
            // "Lang".
            var lang = FindStaticResource("Lang");

            // The grid has no rows or columns, so all children occupy the same cell and overlap.
            // The order they are added sets the drawing order: card first, then the fullscreen
            // panel, then the busy overlay on top.
            var root = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Content = root;

            var card = new Border
            {
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(26),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            card.Classes.Add("card");
            // The leading "!" negates the bound boolean, so the card hides exactly when the
            // fullscreen panel, bound to the plain flag, shows.
            card.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsAnalyzeFullscreen"));
            root.Children.Add(card);

            // Row 0 takes the header and row 1 the status panel. Row 2 is shared by the download
            // and analyze panels, and the star sizing gives row 2 the remaining height for the
            // scrolling segment list.
            var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
            card.Child = cardGrid;

            cardGrid.Children.Add(CreateHeader(lang));
            cardGrid.Children.Add(CreateStatusPanel(lang));
            cardGrid.Children.Add(CreateDownloadPanel(lang));
            // Download and analyze both sit in row 2 and appear or disappear through their own
            // IsDownloadMode and IsAnalyzeMode bindings.
            cardGrid.Children.Add(CreateAnalyzePanel(lang));

            root.Children.Add(CreateFullscreenPanel(lang));
            root.Children.Add(CreateBusyOverlay(lang));
        }

        /// <summary>
        /// Looks in this control's resource scope first, then in the application's resources, and
        /// returns null when neither has the key. The lookup is a one-time snapshot, so callers
        /// that cast the result with `as` get null for a missing or mistyped entry; brushes that
        /// must follow theme changes use GetResourceObservable instead.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            return Application.Current is { } app && app.TryFindResource(key, out var appValue) ? appValue : null;
        }

        /// <summary>
        /// Turns a key into an indexer path on the language object, for example "Cancel" becomes
        /// "[Cancel]". Setting Source explicitly makes the binding ignore the view's DataContext.
        /// </summary>
        private static ReflectionBinding Localized(object? lang, string key)
        {
            return new ReflectionBinding("[" + key + "]") { Source = lang };
        }

        /// <summary>
        /// The wrap flag is false only for stepper labels. Headings and hints pass true so long
        /// translations break onto more lines instead of clipping.
        /// </summary>
        private static TextBlock CreateLocalizedText(object? lang, string key, string cssClass, bool wrap)
        {
            var text = new TextBlock();
            text.Classes.Add(cssClass);
            if (wrap)
                text.TextWrapping = TextWrapping.Wrap;
            text.Bind(TextBlock.TextProperty, Localized(lang, key));
            return text;
        }

        /// <summary>
        /// Column 0 holds the back link, which shows a chevron and the bound Title. The auto-sized
        /// column 1 holds the open-file button and the mode switch, which keeps them pinned right
        /// however long the title is.
        /// </summary>
        private Grid CreateHeader(object? lang)
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(header, 0);

            var backButton = new Button
            {
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(backButton, 0);
            backButton.Classes.Add("link");
            backButton.Bind(Button.CommandProperty, new ReflectionBinding("BackCommand"));

            var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The chevron icon is rotated 90 degrees to point it the right way for a back link.
            // Source is null if "IconChevron" cannot be found.
            backContent.Children.Add(new Image
            {
                Source = FindStaticResource("IconChevron") as IImage,
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new RotateTransform { Angle = 90 }
            });
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.Classes.Add("h2");
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            backContent.Children.Add(title);
            backButton.Content = backContent;
            header.Children.Add(backButton);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            Grid.SetColumn(actions, 1);

            var openFile = new Button { MinWidth = 170, Height = 44 };
            openFile.Classes.Add("accent");
            openFile.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxOpenFile"));
            // The open-file action shows only in analyze mode, and CanOpenFile separately controls
            // whether it is clickable while shown.
            openFile.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAnalyzeMode"));
            openFile.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanOpenFile"));
            openFile.Bind(Button.CommandProperty, new ReflectionBinding("OpenFileCommand"));
            actions.Children.Add(openFile);

            var track = new Border { Width = 360 };
            track.Classes.Add("segmentTrack");
            track.Classes.Add("onWhite");
            // The two equal star columns split the fixed 360-wide track in half, giving each
            // segment button 180 units; each button puts itself in its column through the index
            // passed below.
            var segments = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            segments.Children.Add(CreateSegmentButton(lang, 0, "IsDownloadMode", "BleBlackBoxDownloadTab", "ShowDownloadCommand"));
            segments.Children.Add(CreateSegmentButton(lang, 1, "IsAnalyzeMode", "BleBlackBoxAnalyzeTab", "ShowAnalyzeCommand"));
            track.Child = segments;
            actions.Children.Add(track);

            header.Children.Add(actions);
            return header;
        }

        /// <summary>
        /// Shared builder for the mode switch. The "active" style class follows the given boolean
        /// path, so exactly the buttons whose flag is true are highlighted, while the command path
        /// switches the mode.
        /// </summary>
        private static Button CreateSegmentButton(object? lang, int column, string activePath, string textKey, string commandPath)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Classes.Add("segment");
            button.BindClass("active", new ReflectionBinding(activePath), null);
            button.Bind(ContentControl.ContentProperty, Localized(lang, textKey));
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
            return button;
        }

        /// <summary>
        /// Placed in row 1 of the card grid, above whichever mode panel is showing, so download
        /// status and its follow-up actions stay visible in both modes.
        /// </summary>
        private static StackPanel CreateStatusPanel(object? lang)
        {
            var panel = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 16) };
            Grid.SetRow(panel, 1);

            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
            status.Classes.Add("muted");
            status.Bind(TextBlock.TextProperty, new ReflectionBinding("Status"));
            // The text is hidden when Status is null or empty, so its 16-unit bottom margin takes
            // no space when there is nothing to report.
            status.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Status") { Converter = StringConverters.IsNotNullOrEmpty });
            panel.Children.Add(status);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };

            var retry = new Button();
            retry.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxRetryDownload"));
            retry.Bind(Button.CommandProperty, new ReflectionBinding("RetryDownloadCommand"));
            // Retry and the dismiss button below both bind to CanRetryDownload, so they always
            // appear and disappear together as a pair.
            retry.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanRetryDownload"));
            buttons.Children.Add(retry);

            var dismiss = new Button();
            dismiss.Bind(ContentControl.ContentProperty, Localized(lang, "Cancel"));
            dismiss.Bind(Button.CommandProperty, new ReflectionBinding("DismissRetryCommand"));
            dismiss.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanRetryDownload"));
            buttons.Children.Add(dismiss);

            var save = new Button();
            save.Classes.Add("accent");
            save.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxSaveDownload"));
            save.Bind(Button.CommandProperty, new ReflectionBinding("SaveDownloadCommand"));
            // Save appears on its own flag, independently of the retry pair, so it can show
            // alongside them or alone.
            save.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanSaveDownload"));
            buttons.Children.Add(save);

            panel.Children.Add(buttons);
            return panel;
        }

        /// <summary>
        /// Splits the width into a range column, a fixed 44-unit gutter and a download-all box. At
        /// 1044 units wide, 1000 remain for the stars: 1.05 of 2.0 gives 525 and 0.95 gives 475.
        /// The range column's content is also capped at 560 by its MaxWidth.
        /// </summary>
        private Grid CreateDownloadPanel(object? lang)
        {
            var panel = new Grid
            {
                RowDefinitions = new RowDefinitions("*"),
                ColumnDefinitions = new ColumnDefinitions("1.05*,44,0.95*"),
                Margin = new Thickness(0, 88, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(panel, 2);
            panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDownloadMode"));

            var range = new StackPanel
            {
                Spacing = 22,
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(range, 0);
            range.Children.Add(CreateLocalizedText(lang, "BleBlackBoxRangeTitle", "h2", true));

            // The middle 18-wide column is an empty gap; the days and hours steppers take columns
            // 0 and 2.
            var steppers = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,18,*"),
                MaxWidth = 430,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            steppers.Children.Add(CreateStepper(lang, 0, "BleBlackBoxDays", "DecrementDaysCommand", "DownloadDays", "IncrementDaysCommand"));
            steppers.Children.Add(CreateStepper(lang, 2, "BleBlackBoxHours", "DecrementHoursCommand", "DownloadHours", "IncrementHoursCommand"));
            range.Children.Add(steppers);

            var rangeText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 16 };
            rangeText.Bind(TextBlock.TextProperty, new ReflectionBinding("DownloadRangeText"));
            range.Children.Add(rangeText);

            var largeRangeHint = CreateLocalizedText(lang, "BleBlackBoxLargeRangeHint", "muted", true);
            // Here the hint is tied to ShowLargeRangeHint, whereas the copy in the download-all
            // box below is always shown.
            largeRangeHint.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowLargeRangeHint"));
            range.Children.Add(largeRangeHint);

            var rangeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };

            var download = new Button { MinWidth = 190, Height = 58 };
            download.Classes.Add("accent");
            download.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxDownload"));
            // Download and download-all share CanStartDownload, so both start actions enable and
            // disable together.
            download.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanStartDownload"));
            download.Bind(Button.CommandProperty, new ReflectionBinding("DownloadCommand"));
            rangeButtons.Children.Add(download);

            var cancel = new Button { MinWidth = 140, Height = 58 };
            // When cancelling is not possible, the button gets the "mutedAction" class and is
            // disabled, so both its look and its behaviour change on the same flag.
            cancel.BindClass("mutedAction", new ReflectionBinding("!CanCancelDownload"), null);
            cancel.Bind(ContentControl.ContentProperty, Localized(lang, "Cancel"));
            cancel.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCancelDownload"));
            cancel.Bind(Button.CommandProperty, new ReflectionBinding("CancelDownloadCommand"));
            rangeButtons.Children.Add(cancel);

            range.Children.Add(rangeButtons);
            panel.Children.Add(range);

            var all = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(28),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(all, 2);
            // Binding to the resource observable keeps the background in step with later changes
            // to "SubtleBrush", for example a theme swap, which a one-time lookup would miss.
            all.Bind(Border.BackgroundProperty, all.GetResourceObservable("SubtleBrush"));

            var allContent = new StackPanel { Spacing = 18 };
            allContent.Children.Add(CreateLocalizedText(lang, "BleBlackBoxAllTitle", "h2", true));
            allContent.Children.Add(CreateLocalizedText(lang, "BleBlackBoxAllHint", "muted", true));
            allContent.Children.Add(CreateLocalizedText(lang, "BleBlackBoxLargeRangeHint", "muted", true));

            var downloadAll = new Button
            {
                Height = 72,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 18
            };
            downloadAll.Classes.Add("accent");
            downloadAll.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxAll"));
            downloadAll.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanStartDownload"));
            downloadAll.Bind(Button.CommandProperty, new ReflectionBinding("DownloadAllCommand"));
            allContent.Children.Add(downloadAll);

            all.Child = allContent;
            panel.Children.Add(all);
            return panel;
        }

        /// <summary>
        /// Builds a label above a three-part control: a 50-wide minus button, an 88-wide text box
        /// and a 50-wide plus button, 188 units in all. The "first" and "last" classes let styles
        /// round only the outer corners.
        /// </summary>
        private static StackPanel CreateStepper(object? lang, int column, string labelKey, string decrementCommand, string valuePath, string incrementCommand)
        {
            var panel = new StackPanel { Spacing = 8 };
            Grid.SetColumn(panel, column);
            panel.Children.Add(CreateLocalizedText(lang, labelKey, "label", false));

            var stepper = new Border();
            stepper.Classes.Add("blackBoxStepper");
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("50,88,50") };

            var decrement = new Button { Content = "-" };
            Grid.SetColumn(decrement, 0);
            decrement.Classes.Add("blackBoxStepButton");
            decrement.Classes.Add("first");
            decrement.Bind(Button.CommandProperty, new ReflectionBinding(decrementCommand));
            grid.Children.Add(decrement);

            var input = new TextBox();
            Grid.SetColumn(input, 1);
            input.Classes.Add("blackBoxStepperInput");
            input.Classes.Add("mono");
            // PropertyChanged pushes every keystroke to the view model instead of waiting for the
            // box to lose focus, so values that depend on the number, such as DownloadRangeText,
            // update while typing.
            input.Bind(TextBox.TextProperty, new ReflectionBinding(valuePath) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            grid.Children.Add(input);

            var increment = new Button { Content = "+" };
            Grid.SetColumn(increment, 2);
            increment.Classes.Add("blackBoxStepButton");
            increment.Classes.Add("last");
            increment.Bind(Button.CommandProperty, new ReflectionBinding(incrementCommand));
            grid.Children.Add(increment);

            stepper.Child = grid;
            panel.Children.Add(stepper);
            return panel;
        }

        /// <summary>
        /// The toolbar sits in the auto-height row 0. The segments view places itself in the star
        /// row 1, so the list gets all the remaining height.
        /// </summary>
        private Grid CreateAnalyzePanel(object? lang)
        {
            var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(panel, 2);
            panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAnalyzeMode"));

            var toolbarHost = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            Grid.SetRow(toolbarHost, 0);
            toolbarHost.Children.Add(CreateGraphToolbar(lang, "IconFullscreen"));
            panel.Children.Add(toolbarHost);

            panel.Children.Add(CreateSegmentsView());
            return panel;
        }

        /// <summary>
        /// Builds a second, independent toolbar and segments list over the same Segments source. It
        /// differs only in the exit icon and its slightly tighter toolbar margin, and shows only
        /// while IsAnalyzeFullscreen is true.
        /// </summary>
        private Border CreateFullscreenPanel(object? lang)
        {
            var fullscreen = new Border();
            fullscreen.Classes.Add("card");
            fullscreen.Classes.Add("blackBoxAnalyzeFullscreen");
            fullscreen.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAnalyzeFullscreen"));

            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            var toolbar = CreateGraphToolbar(lang, "IconFullscreenExit");
            Grid.SetRow(toolbar, 0);
            // The margin is set on the toolbar itself because nothing wraps it here, unlike the
            // normal panel, which puts a 16-unit margin on a host grid.
            toolbar.Margin = new Thickness(0, 0, 0, 14);
            grid.Children.Add(toolbar);

            grid.Children.Add(CreateSegmentsView());
            fullscreen.Child = grid;
            return fullscreen;
        }

        /// <summary>
        /// The icon key is the only thing that differs between the two callers. Both fullscreen
        /// buttons run the same toggle command, so entering and leaving fullscreen share one
        /// view-model action.
        /// </summary>
        private Grid CreateGraphToolbar(object? lang, string fullscreenIconKey)
        {
            var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            Grid.SetColumn(buttons, 0);

            var resetZoom = new Button { MinWidth = 120, Height = 46 };
            resetZoom.Bind(ContentControl.ContentProperty, Localized(lang, "BleBlackBoxResetZoom"));
            resetZoom.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanUseGraph"));
            resetZoom.Bind(Button.CommandProperty, new ReflectionBinding("ResetZoomCommand"));
            buttons.Children.Add(resetZoom);

            // Each mode button highlights with the accent class while its own flag is on. Zoom
            // selection and compare are enabled by CanUseGraph, while the tank table button uses
            // CanApplyTankTable.
            buttons.Children.Add(CreateToggleButton(lang, 170, "ZoomRangeMode", "BleBlackBoxSelectZoom", "CanUseGraph", "SelectZoomRangeCommand"));
            buttons.Children.Add(CreateToggleButton(lang, 150, "CompareMode", "BleBlackBoxCompare", "CanUseGraph", "CompareCommand"));
            buttons.Children.Add(CreateToggleButton(lang, 170, "IsTankTableApplied", "BleBlackBoxApplyTankTable", "CanApplyTankTable", "ApplyTankTableCommand"));
            toolbar.Children.Add(buttons);

            var fullscreenToggle = new Button
            {
                Content = new Image
                {
                    Source = FindStaticResource(fullscreenIconKey) as IImage,
                    Width = 22,
                    Height = 22
                }
            };
            Grid.SetColumn(fullscreenToggle, 1);
            fullscreenToggle.Classes.Add("ghost");
            fullscreenToggle.Classes.Add("blackBoxFullscreenButton");
            fullscreenToggle.Bind(Button.CommandProperty, new ReflectionBinding("ToggleAnalyzeFullscreenCommand"));
            toolbar.Children.Add(fullscreenToggle);

            return toolbar;
        }

        /// <summary>
        /// The accent path and the enabled path are separate bindings, so a button can stay
        /// highlighted as active while it is disabled.
        /// </summary>
        private static Button CreateToggleButton(object? lang, double minWidth, string accentPath, string textKey, string enabledPath, string commandPath)
        {
            var button = new Button { MinWidth = minWidth, Height = 46 };
            button.BindClass("accent", new ReflectionBinding(accentPath), null);
            button.Bind(ContentControl.ContentProperty, Localized(lang, textKey));
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding(enabledPath));
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
            return button;
        }

        /// <summary>
        /// Sets its own row to 1, so every caller must place it in a grid whose second row gets the
        /// free height. Turning off horizontal scrolling forces items to the viewport width. The
        /// always-visible scrollbar and the 14-unit right padding keep chart content clear of the
        /// bar.
        /// </summary>
        private ScrollViewer CreateSegmentsView()
        {
            var scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                AllowAutoHide = false,
                Padding = new Thickness(0, 0, 14, 0)
            };
            Grid.SetRow(scroll, 1);
            scroll.Classes.Add("blackBoxAnalyzeScroll");

            var items = new ItemsControl
            {
                ItemTemplate = FindStaticResource("BlackBoxChartSegmentTemplate") as IDataTemplate
            };
            items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Segments"));
            scroll.Content = items;
            return scroll;
        }

        /// <summary>
        /// Covers the whole root while IsBusy is true. Because it is the last root child, it sits
        /// above both the card and the fullscreen panel.
        /// </summary>
        private static Border CreateBusyOverlay(object? lang)
        {
            var overlay = new Border();
            overlay.Classes.Add("busyScrim");
            overlay.Classes.Add("overlayFade");
            overlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));

            var content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 18
            };

            var spinner = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            spinner.Classes.Add("spinnerRing");
            spinner.Classes.Add("spinner");
            // A full 46-unit circle forms the faint track the accent arc spins over.
            spinner.Children.Add(new Ellipse
            {
                Width = 46,
                Height = 46,
                Stroke = new ImmutableSolidColorBrush(0x26DE2A2Bu),
                StrokeThickness = 4
            });
            var arc = new Path
            {
                StrokeThickness = 4,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M23,2 A21,21 0 1 1 2,23")
            };
            // The arc colour follows "AccentBrush" live, matching how the download-all background
            // tracks its resource.
            arc.Bind(Shape.StrokeProperty, arc.GetResourceObservable("AccentBrush"));
            spinner.Children.Add(arc);
            content.Children.Add(spinner);

            var busyText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 650,
                TextAlignment = TextAlignment.Center
            };
            busyText.Classes.Add("h2");
            busyText.Bind(TextBlock.TextProperty, new ReflectionBinding("BusyText"));
            content.Children.Add(busyText);

            var cancel = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 140
            };
            cancel.Bind(ContentControl.ContentProperty, Localized(lang, "Cancel"));
            // Reuses the download panel's cancel command and flag. Here the button is hidden
            // rather than just disabled when cancelling is not allowed.
            cancel.Bind(Button.CommandProperty, new ReflectionBinding("CancelDownloadCommand"));
            cancel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanCancelDownload"));
            content.Children.Add(cancel);

            overlay.Child = content;
            return overlay;
        }
    }
}
