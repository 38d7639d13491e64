/*
 * Builds a calibration screen entirely in code, without XAML, and binds each control by property
 * name to whatever data context the view later receives. The constructor calls BuildLayout, which
 * stacks a back button, the empty/full point readouts, a calibration type picker, a status line
 * and three mode sections inside a scrolling card, then lays a busy overlay over all of it.
 * Translated text comes from indexer bindings into a single "Lang" resource object that is looked
 * up once and passed to every helper. The helpers share no state: each returns a new control with
 * its bindings already attached, and the caller places it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValraDor.MVVM.Views
{
    public partial class BleTdCalibrationView : UserControl
    {
        /// <summary>
        /// The whole tree is built here and no DataContext is assigned, so every ReflectionBinding
        /// resolves against the context that is set on or inherited by this view later.
        /// </summary>
        public BleTdCalibrationView()
            => BuildLayout(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), this);

        private static void BuildLayout(IServiceProvider serviceProvider, BleTdCalibrationView view)
        {
            // The lookup runs before the view has a parent, so it can only reach the view's own
            // resources or the application's. Whatever it returns, including null, is used as the
            // binding source for every translated label.
            var lang = FindStaticResource(view, "Lang");

            // The scroll viewer and the busy overlay both sit in this grid's single cell. The
            // overlay is added last, so it draws on top of the scrolling content.
            var root = new Grid();
            view.Content = root;

            // With horizontal scrolling disabled, the content is measured to the viewport width,
            // which lets the wrapping text blocks below actually wrap instead of growing sideways.
            var scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(scrollViewer);

            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(26),
                VerticalAlignment = VerticalAlignment.Top
            };
            card.Classes.Add("card");
            scrollViewer.Content = card;

            var content = new StackPanel { Spacing = 20 };
            card.Child = content;

            content.Children.Add(CreateBackButton(view));

            var standardPoints = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 16
            };
            // This grid and tdqPoints are switched by the same flag with opposite sense, so
            // exactly one pair of empty/full readouts is shown for a given IsTdq value.
            standardPoints.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsTdq"));
            standardPoints.Children.Add(CreateOutlinedValue(lang, 0, "BleCalibrationEmpty", "CurrentEmpty"));
            standardPoints.Children.Add(CreateOutlinedValue(lang, 1, "BleCalibrationFull", "CurrentFull"));
            content.Children.Add(standardPoints);

            var tdqPoints = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 18
            };
            // For TDQ devices each point gets its own card with a calibrate button. The non-TDQ
            // grid above shows only the two current values.
            tdqPoints.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsTdq"));
            tdqPoints.Children.Add(CreateTdqPointCard(lang, 0, "BleCalibrationEmpty", "CurrentEmpty", "TdqFillingEmpty", "CalibrateEmptyCommand"));
            tdqPoints.Children.Add(CreateTdqPointCard(lang, 1, "BleCalibrationFull", "CurrentFull", "TdqFillingFull", "CalibrateFullCommand"));
            content.Children.Add(tdqPoints);

            var tdqDetails = CreateSubtleBorder(16, 18);
            tdqDetails.IsVisible = false;
            // Cells are placed by the (row, column) arguments of CreateDetailValue. For example,
            // (2, 1) puts the correction status in the bottom-right cell of the three-row,
            // two-column grid.
            var detailsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 28,
                RowSpacing = 12
            };
            detailsGrid.Children.Add(CreateDetailValue(lang, 0, 0, "BleFieldMeasuringPart", "TdqMeasuringPart"));
            detailsGrid.Children.Add(CreateDetailValue(lang, 0, 1, "BleFieldFillingSensor", "TdqFillingSensor"));
            detailsGrid.Children.Add(CreateDetailValue(lang, 1, 0, "BleTdqFillingEmpty", "TdqFillingEmpty"));
            detailsGrid.Children.Add(CreateDetailValue(lang, 1, 1, "BleTdqFillingFull", "TdqFillingFull"));
            detailsGrid.Children.Add(CreateDetailValue(lang, 2, 0, "BleTdqCorrectionFactor", "TdqCorrection"));
            detailsGrid.Children.Add(CreateDetailValue(lang, 2, 1, "BleTdqCorrectionStatus", "TdqStatus"));
            tdqDetails.Child = detailsGrid;
            content.Children.Add(tdqDetails);

            var typePicker = new StackPanel { Spacing = 10 };
            // The whole picker, including its label, is hidden or shown by one view-model flag.
            // Each mode button inside it also has its own bindings.
            typePicker.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowsCalibrationTypePicker"));
            typePicker.Children.Add(CreateTextBlock(Translated(lang, "BleCalibrationType"), "label"));
            var pickerBorder = CreateSubtleBorder(18, 6);
            var modes = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                ColumnSpacing = 6
            };
            var withoutFuelMode = CreateModeButton(view, lang, 0, "IsWithoutFuel", "SelectWithoutFuelCommand",
                "IconCalibrationWithoutFuel", "BleCalibrationWithoutFuel", "BleCalibrationWithoutFuelDescription");
            // This visibility binding is added after CreateModeButton returns, so only this mode
            // can disappear. Its "*" column stays, so the other two buttons keep one third of the
            // width each.
            withoutFuelMode.Bind(Visual.IsVisibleProperty, new ReflectionBinding("SupportsWithoutFuel"));
            modes.Children.Add(withoutFuelMode);
            modes.Children.Add(CreateModeButton(view, lang, 1, "IsWithFuel", "SelectWithFuelCommand",
                "IconCalibrationWithFuel", "BleCalibrationWithFuel", "BleCalibrationWithFuelDescription"));
            modes.Children.Add(CreateModeButton(view, lang, 2, "IsManual", "SelectManualCommand",
                "IconCalibrationManual", "BleCalibrationManual", "BleCalibrationManualDescription"));
            pickerBorder.Child = modes;
            typePicker.Children.Add(pickerBorder);
            content.Children.Add(typePicker);

            var status = CreateTextBlock(new ReflectionBinding("Status"), "muted");
            status.TextWrapping = TextWrapping.Wrap;
            // The same Status path is bound twice: once as text and once through IsNotNullOrEmpty.
            // A null or empty status therefore hides the line instead of showing a blank row.
            status.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Status")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            content.Children.Add(status);

            // Each section binds its own visibility flag (IsWithoutFuel, ShowStandardWithFuel,
            // IsManual). Which sections appear together is decided by the data context, not here.
            content.Children.Add(CreateWithoutFuelSection(lang));
            content.Children.Add(CreateWithFuelSection(lang));
            content.Children.Add(CreateManualSection(lang));

            root.Children.Add(CreateBusyOverlay(lang));

            // An empty name scope is attached to the view and completed straight away. None of the
            // controls built above are given a Name, so nothing is registered in it.
            var nameScope = new NameScope();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static Button CreateBackButton(BleTdCalibrationView view)
        {
            var backButton = new Button
            {
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            backButton.Classes.Add("link");
            backButton.Bind(Button.CommandProperty, new ReflectionBinding("BackCommand"));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            backButton.Content = header;

            // FindStaticResource returns object, so the "as IImage" cast leaves Source null when
            // the key is missing or holds a non-image, and the image then renders empty. The
            // 90-degree RotateTransform turns the chevron a quarter turn about its centre.
            var chevron = new Image
            {
                Source = FindStaticResource(view, "IconChevron") as IImage,
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new RotateTransform(90)
            };
            header.Children.Add(chevron);

            var title = CreateTextBlock(new ReflectionBinding("Title"), "h2");
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);

            return backButton;
        }

        /// <summary>
        /// The column index places the box in the left (0) or right (1) half of the two-column
        /// grid. Both brushes come from resource observables, so they follow resource changes such
        /// as theme switches instead of being copied once.
        /// </summary>
        private static Border CreateOutlinedValue(object? lang, int column, string labelKey, string valuePath)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18, 14)
            };
            Grid.SetColumn(border, column);
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SubtleBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(CreateTextBlock(Translated(lang, labelKey), "label"));
            panel.Children.Add(CreateTextBlock(new ReflectionBinding(valuePath), "calibrationValue"));
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// measuringPath and fillingPath fill the two label/value rows, and commandPath picks which
        /// calibrate command the button runs. Both cards share the CanCalibratePoint enable flag.
        /// </summary>
        private static Border CreateTdqPointCard(object? lang, int column, string titleKey, string measuringPath, string fillingPath, string commandPath)
        {
            var border = CreateSubtleBorder(16, 18);
            Grid.SetColumn(border, column);

            var panel = new StackPanel { Spacing = 16 };
            var title = CreateTextBlock(Translated(lang, titleKey), "h2");
            title.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(title);
            panel.Children.Add(CreateFieldRow(lang, "BleFieldMeasuringPart", measuringPath));
            panel.Children.Add(CreateFieldRow(lang, "BleFieldFillingSensor", fillingPath));

            var calibrate = new Button
            {
                Height = 48,
                Margin = new Thickness(0, 12, 0, 0)
            };
            calibrate.Classes.Add("accent");
            // The button content is bound to the translated string rather than set once, so it
            // updates whenever the Lang indexer raises a change for that key.
            calibrate.Bind(ContentControl.ContentProperty, Translated(lang, "BleCalibrationCalibrate"));
            calibrate.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCalibratePoint"));
            calibrate.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
            panel.Children.Add(calibrate);

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// In the "*,Auto" columns, the label takes the remaining width and the value is sized to
        /// its text at the right edge, so values line up on the right across stacked rows.
        /// </summary>
        private static Grid CreateFieldRow(object? lang, string labelKey, string valuePath)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(CreateTextBlock(Translated(lang, labelKey), "label"));

            var value = CreateTextBlock(new ReflectionBinding(valuePath), "calibrationValue");
            value.FontSize = 20;
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            return row;
        }

        /// <summary>
        /// Unlike CreateFieldRow, the label sits above the value. The caller's row and column set
        /// the panel's cell in the details grid.
        /// </summary>
        private static StackPanel CreateDetailValue(object? lang, int row, int column, string labelKey, string valuePath)
        {
            var panel = new StackPanel { Spacing = 3 };
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            panel.Children.Add(CreateTextBlock(Translated(lang, labelKey), "label"));

            var value = CreateTextBlock(new ReflectionBinding(valuePath), "calibrationValue");
            value.FontSize = 20;
            panel.Children.Add(value);
            return panel;
        }

        /// <summary>
        /// activePath drives the visual selection, and commandPath performs the selection. The
        /// button only highlights through the "active" class once the data context reports that
        /// mode as active.
        /// </summary>
        private static Button CreateModeButton(BleTdCalibrationView view, object? lang, int column, string activePath, string commandPath,
            string iconKey, string titleKey, string descriptionKey)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Classes.Add("calibrationMode");
            // BindClass adds the "active" style class while the bound value is true and removes it
            // when it is false. Styles keyed on "calibrationMode.active" can then mark the chosen
            // mode.
            button.BindClass("active", new ReflectionBinding(activePath), null);
            // Mode buttons are disabled while IsBusy is true, which also covers the time the
            // overlay is shown.
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsBusy"));
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));

            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10
            };

            var icon = new Image
            {
                Source = FindStaticResource(view, iconKey) as IImage,
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center
            };
            layout.Children.Add(icon);

            var texts = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);

            // The title is built directly rather than through CreateTextBlock because it needs a
            // font weight instead of a style class.
            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, Translated(lang, titleKey));
            texts.Children.Add(title);

            var description = CreateTextBlock(Translated(lang, descriptionKey), "muted");
            description.FontSize = 12;
            description.TextWrapping = TextWrapping.Wrap;
            // With wrapping on and MaxLines = 2, a long description is cut to two lines, so the
            // three buttons keep a similar height.
            description.MaxLines = 2;
            texts.Children.Add(description);

            layout.Children.Add(texts);
            button.Content = layout;
            return button;
        }

        /// <summary>
        /// The text column takes the remaining width and the button column is sized to content.
        /// MinWidth keeps the button at least 190 units wide next to a long hint.
        /// </summary>
        private static Border CreateWithoutFuelSection(object? lang)
        {
            var section = CreateSubtleBorder(16, 18);
            section.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsWithoutFuel"));

            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 20
            };

            var texts = new StackPanel
            {
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            texts.Children.Add(CreateTextBlock(Translated(lang, "BleCalibrationWithoutFuel"), "h2"));
            var hint = CreateTextBlock(Translated(lang, "BleCalibrationDryHint"), "muted");
            hint.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(hint);
            layout.Children.Add(texts);

            var calibrate = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 190
            };
            Grid.SetColumn(calibrate, 1);
            calibrate.Classes.Add("accent");
            calibrate.Bind(ContentControl.ContentProperty, Translated(lang, "BleCalibrationCalibrate"));
            // Enablement here uses CanCalibrateWithoutFuel, a separate flag from the
            // CanCalibratePoint flag used by the point buttons.
            calibrate.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCalibrateWithoutFuel"));
            calibrate.Bind(Button.CommandProperty, new ReflectionBinding("CalibrateWithoutFuelCommand"));
            layout.Children.Add(calibrate);

            section.Child = layout;
            return section;
        }

        private static Border CreateWithFuelSection(object? lang)
        {
            var section = CreateSubtleBorder(16, 18);
            // Visibility depends on ShowStandardWithFuel rather than IsWithFuel. The data context
            // can therefore hide this section while the with-fuel mode is selected, for instance
            // in favour of the TDQ cards.
            section.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowStandardWithFuel"));

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 14
            };

            var texts = new StackPanel { Spacing = 6 };
            Grid.SetRow(texts, 0);
            texts.Children.Add(CreateTextBlock(Translated(lang, "BleCalibrationWithFuel"), "h2"));
            var unstableHint = CreateTextBlock(Translated(lang, "BleCalibrationUnstableHint"), "muted");
            unstableHint.TextWrapping = TextWrapping.Wrap;
            // The unstable hint is shown only while IsStable is false. It tells the user why the
            // point buttons may be disabled without adding a separate message.
            unstableHint.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsStable"));
            texts.Children.Add(unstableHint);
            layout.Children.Add(texts);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            Grid.SetRow(buttons, 1);
            // These buttons run the same CalibrateEmptyCommand/CalibrateFullCommand as the TDQ
            // point cards and share the same CanCalibratePoint gate.
            buttons.Children.Add(CreateLargePointButton(lang, "BleCalibrationEmpty", "CalibrateEmptyCommand"));
            buttons.Children.Add(CreateLargePointButton(lang, "BleCalibrationFull", "CalibrateFullCommand"));
            layout.Children.Add(buttons);

            section.Child = layout;
            return section;
        }

        /// <summary>
        /// A larger variant of the point button. Content, enable flag and command are all bound, so
        /// the caller supplies only the label key and the command path.
        /// </summary>
        private static Button CreateLargePointButton(object? lang, string titleKey, string commandPath)
        {
            var button = new Button
            {
                MinWidth = 180,
                Height = 52,
                FontSize = 16
            };
            button.Classes.Add("accent");
            button.Bind(ContentControl.ContentProperty, Translated(lang, titleKey));
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanCalibratePoint"));
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
            return button;
        }

        private static Border CreateManualSection(object? lang)
        {
            var section = CreateSubtleBorder(16, 18);
            section.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsManual"));

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                RowSpacing = 14
            };

            var title = CreateTextBlock(Translated(lang, "BleCalibrationManual"), "h2");
            Grid.SetRow(title, 0);
            layout.Children.Add(title);

            var inputs = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16
            };
            Grid.SetRow(inputs, 1);
            inputs.Children.Add(CreateManualInput(lang, "BleCalibrationEmpty", "ManualEmpty"));
            inputs.Children.Add(CreateManualInput(lang, "BleCalibrationFull", "ManualFull"));
            layout.Children.Add(inputs);

            var save = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 190
            };
            Grid.SetRow(save, 2);
            save.Classes.Add("accent");
            save.Bind(ContentControl.ContentProperty, Translated(lang, "Save"));
            // Saving is gated by CanSaveManual, so the data context decides whether the two typed
            // values are acceptable before the command can run.
            save.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanSaveManual"));
            save.Bind(Button.CommandProperty, new ReflectionBinding("SaveManualCommand"));
            layout.Children.Add(save);

            section.Child = layout;
            return section;
        }

        /// <summary>
        /// TextBox.Text binds two-way by default, so each keystroke's text flows back to
        /// ManualEmpty or ManualFull. Inputs lock while IsBusy so the values cannot change during a
        /// save.
        /// </summary>
        private static StackPanel CreateManualInput(object? lang, string labelKey, string valuePath)
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(CreateTextBlock(Translated(lang, labelKey), "muted"));

            var input = new TextBox { Width = 180 };
            input.Classes.Add("mono");
            input.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsBusy"));
            input.Bind(TextBox.TextProperty, new ReflectionBinding(valuePath));
            panel.Children.Add(input);
            return panel;
        }

        /// <summary>
        /// The overlay's own appearance comes from the busyScrim and overlayFade style classes.
        /// This method only supplies visibility, driven by IsBusy, and the centred spinner and
        /// caption.
        /// </summary>
        private static Border CreateBusyOverlay(object? lang)
        {
            var overlay = new Border();
            overlay.Classes.Add("busyScrim");
            overlay.Classes.Add("overlayFade");
            overlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));

            var busyContent = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 18
            };

            var spinner = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            spinner.Classes.Add("spinnerRing");
            spinner.Classes.Add("spinner");

            // The ring is a full 46-unit circle with a fixed brush, and the arc below is drawn
            // over it in the accent colour. The spinner classes are expected to supply the
            // rotation.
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
            arc.Bind(Shape.StrokeProperty, arc.GetResourceObservable("AccentBrush"));
            spinner.Children.Add(arc);
            busyContent.Children.Add(spinner);

            var saving = CreateTextBlock(Translated(lang, "BleSavingStatus"), "h2");
            saving.HorizontalAlignment = HorizontalAlignment.Center;
            busyContent.Children.Add(saving);

            overlay.Child = busyContent;
            return overlay;
        }

        /// <summary>
        /// This is the shared background box for cards and sections. Callers set visibility and the
        /// child, and only the SubtleBrush background is bound here.
        /// </summary>
        private static Border CreateSubtleBorder(double cornerRadius, double padding)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(cornerRadius),
                Padding = new Thickness(padding)
            };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SubtleBrush"));
            return border;
        }

        /// <summary>
        /// The style class is added before the text binding so that class-based styles such as "h2"
        /// or "muted" apply to the first value shown.
        /// </summary>
        private static TextBlock CreateTextBlock(ReflectionBinding text, string styleClass)
        {
            var textBlock = new TextBlock();
            textBlock.Classes.Add(styleClass);
            textBlock.Bind(TextBlock.TextProperty, text);
            return textBlock;
        }

        /// <summary>
        /// This builds an indexer path. For example, key "Save" gives "[Save]", which reads
        /// lang["Save"]. Setting Source makes the binding ignore the DataContext.
        /// </summary>
        private static ReflectionBinding Translated(object? lang, string key)
        {
            return new ReflectionBinding("[" + key + "]") { Source = lang };
        }

        /// <summary>
        /// The control lookup is tried first. If it fails, the application's resources are
        /// searched, and null is returned when there is no current application or the key is not
        /// found anywhere.
        /// </summary>
        private static object? FindStaticResource(BleTdCalibrationView view, string key)
        {
            if (view.TryFindResource(key, out var value))
                return value;
            return Application.Current?.FindResource(key);
        }
    }
}
