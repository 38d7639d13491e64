// ComTdTankCalibrationView.axaml.cs
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValraDor.MVVM.Views;

public partial class ComTdTankCalibrationView : UserControl
{
	/// <summary>
	/// Builds the whole view in code, with the Text helper binding a key through the indexer of the
	/// "Lang" resource. The file-choice grid and the session grid share row 1 of the card, and
	/// their visibility bindings pick which one shows. The picker scrim and both busy overlays are
	/// added to root after the card, so they draw on top of it.
	/// </summary>
	private static void InitializeComponent(IServiceProvider provider, ComTdTankCalibrationView view)
	{
		var lang = FindStaticResource(view, "Lang");
		ReflectionBinding Text(string key) => new ReflectionBinding($"[{key}]") { Source = lang };

		var root = new Grid();
		view.Content = root;

		// Main card
		var card = new Border
		{
			CornerRadius = new CornerRadius(22),
			Padding = new Thickness(26),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Stretch
		};
		card.Classes.Add("card");
		root.Children.Add(card);

		var cardGrid = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
			MinHeight = 600
		};
		card.Child = cardGrid;

		// Header
		var header = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
			ColumnSpacing = 16,
			Margin = new Thickness(0, 0, 0, 22)
		};
		Grid.SetRow(header, 0);
		cardGrid.Children.Add(header);

		var titleStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(titleStack, 0);
		header.Children.Add(titleStack);

		var backButton = new Button
		{
			Padding = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Left,
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		backButton.Classes.Add("link");
		backButton.Bind(Button.CommandProperty, new ReflectionBinding("BackCommand"));
		titleStack.Children.Add(backButton);

		var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		backButton.Content = backContent;

		backContent.Children.Add(new Image
		{
			Source = FindStaticResource(view, "IconChevron") as IImage,
			Width = 15,
			Height = 15,
			VerticalAlignment = VerticalAlignment.Center,
			RenderTransform = new RotateTransform(90)
		});

		var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
		title.Classes.Add("h2");
		backContent.Children.Add(title);

		var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
		status.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.Status"));
		status.Classes.Add("muted");
		status.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.Status") { Converter = StringConverters.IsNotNullOrEmpty });
		titleStack.Children.Add(status);

		// Sensor switcher
		var switcher = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(switcher, 1);
		switcher.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowSensorSwitcher"));
		header.Children.Add(switcher);

		var sessionCombo = new ComboBox
		{
			MinWidth = 190,
			VerticalAlignment = VerticalAlignment.Center,
			ItemTemplate = new FuncDataTemplate<ComTdTankCalibrationSession>((_, _) => BuildSessionItem())
		};
		sessionCombo.Classes.Add("sensorSwitcher");
		sessionCombo.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Sessions"));
		sessionCombo.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("ActiveSession"));
		switcher.Children.Add(sessionCombo);

		var addSensorButton = new Button
		{
			Width = 42,
			Height = 42,
			Padding = new Thickness(0),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			Cursor = new Cursor(StandardCursorType.Hand),
			Content = new Path
			{
				Stroke = new ImmutableSolidColorBrush(0xFFFFFFFFu),
				StrokeThickness = 2.6,
				StrokeLineCap = PenLineCap.Round,
				Data = Geometry.Parse("M9,2 L9,16 M2,9 L16,9"),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			}
		};
		addSensorButton.Classes.Add("accent");
		addSensorButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanAddSensor"));
		addSensorButton.Bind(Button.CommandProperty, new ReflectionBinding("AddSensorCommand"));
		addSensorButton.Bind(ToolTip.TipProperty, new ReflectionBinding("AddSensorText"));
		switcher.Children.Add(addSensorButton);

		var fastModeNote = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 330,
			TextAlignment = TextAlignment.Right
		};
		Grid.SetColumn(fastModeNote, 3);
		fastModeNote.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.FastModeText"));
		fastModeNote.Classes.Add("muted");
		fastModeNote.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.ShowFastModeNote"));
		header.Children.Add(fastModeNote);

		// File choice
		var fileChoice = new Grid();
		Grid.SetRow(fileChoice, 1);
		fileChoice.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.ShowFileChoice"));
		cardGrid.Children.Add(fileChoice);

		var fileChoiceStack = new StackPanel
		{
			Spacing = 18,
			MaxWidth = 760,
			Margin = new Thickness(20, 0, 20, 0),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center
		};
		fileChoice.Children.Add(fileChoiceStack);

		var chooseFile = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center,
			TextAlignment = TextAlignment.Center
		};
		chooseFile.Bind(TextBlock.TextProperty, Text("BleTankCalibrationChooseFile"));
		chooseFile.Classes.Add("h2");
		fileChoiceStack.Children.Add(chooseFile);

		var chooseFileHint = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center,
			TextAlignment = TextAlignment.Center
		};
		chooseFileHint.Bind(TextBlock.TextProperty, Text("BleTankCalibrationChooseFileHint"));
		chooseFileHint.Classes.Add("muted");
		fileChoiceStack.Children.Add(chooseFileHint);

		var modeStack = new StackPanel { Spacing = 8 };
		modeStack.Children.Add(CreateLabel(Text("BleTankCalibrationMode")));
		modeStack.Children.Add(CreateModeComboBox(Text));
		fileChoiceStack.Children.Add(modeStack);

		var startVolumeStack = new StackPanel { Spacing = 8 };
		startVolumeStack.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.IsDraining"));
		startVolumeStack.Children.Add(CreateLabel(Text("BleTankCalibrationStartVolume")));
		startVolumeStack.Children.Add(CreateStartingVolumeBox());
		fileChoiceStack.Children.Add(startVolumeStack);

		var fileButtons = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,*"),
			ColumnSpacing = 8,
			Height = 52,
			HorizontalAlignment = HorizontalAlignment.Center,
			Width = 420,
			Margin = new Thickness(0, 6, 0, 0)
		};
		fileChoiceStack.Children.Add(fileButtons);

		var startNewButton = new Button
		{
			Height = 44,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		Grid.SetColumn(startNewButton, 0);
		startNewButton.Classes.Add("accent");
		startNewButton.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationStartNew"));
		startNewButton.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.StartNewCommand"));
		fileButtons.Children.Add(startNewButton);

		var continueButton = new Button
		{
			Height = 44,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		Grid.SetColumn(continueButton, 1);
		continueButton.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationContinue"));
		continueButton.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.ContinueCommand"));
		fileButtons.Children.Add(continueButton);

		// Session
		var session = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,1,300"),
			ColumnSpacing = 26
		};
		Grid.SetRow(session, 1);
		session.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.ShowSession"));
		cardGrid.Children.Add(session);

		var dataPane = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
		Grid.SetColumn(dataPane, 0);
		session.Children.Add(dataPane);

		var tabTrack = new Border
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 0, 0, 24)
		};
		Grid.SetRow(tabTrack, 0);
		tabTrack.Classes.Add("segmentTrack");
		tabTrack.Classes.Add("onWhite");
		dataPane.Children.Add(tabTrack);

		var tabGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
		tabTrack.Child = tabGrid;

		var tableTab = new Button();
		Grid.SetColumn(tableTab, 0);
		tableTab.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.SelectTableCommand"));
		tableTab.Classes.Add("segment");
		tableTab.BindClass("active", new ReflectionBinding("ActiveSession.IsTableTab"), null);
		tableTab.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationTableTab"));
		tabGrid.Children.Add(tableTab);

		var chartTab = new Button();
		Grid.SetColumn(chartTab, 1);
		chartTab.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.SelectChartCommand"));
		chartTab.Classes.Add("segment");
		chartTab.BindClass("active", new ReflectionBinding("ActiveSession.IsChartTab"), null);
		chartTab.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationChartTab"));
		tabGrid.Children.Add(chartTab);

		var table = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
		Grid.SetRow(table, 1);
		table.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.IsTableTab"));
		dataPane.Children.Add(table);

		var tableHeader = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("30,*,*,44"),
			Margin = new Thickness(0, 0, 10, 10)
		};
		Grid.SetRow(tableHeader, 0);
		table.Children.Add(tableHeader);

		var levelHeader = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
		Grid.SetColumn(levelHeader, 1);
		levelHeader.Bind(TextBlock.TextProperty, Text("BleFieldLevel"));
		tableHeader.Children.Add(levelHeader);

		var litersHeader = new TextBlock { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
		Grid.SetColumn(litersHeader, 2);
		litersHeader.Bind(TextBlock.TextProperty, Text("BleTankCalibrationLiters"));
		tableHeader.Children.Add(litersHeader);

		var tableScroll = new ScrollViewer
		{
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Padding = new Thickness(0, 0, 10, 0)
		};
		Grid.SetRow(tableScroll, 1);
		table.Children.Add(tableScroll);

		var rows = new ItemsControl
		{
			ItemTemplate = new FuncDataTemplate<TdTankTableRow>((_, _) => BuildTableRowItem())
		};
		rows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ActiveSession.Rows"));
		tableScroll.Content = rows;

		var chart = new TankCalibrationChart();
		Grid.SetRow(chart, 1);
		chart.Bind(TankCalibrationChart.RowsProperty, new ReflectionBinding("ActiveSession.Rows"));
		chart.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.IsChartTab"));
		dataPane.Children.Add(chart);

		var divider = new Border { Width = 1 };
		Grid.SetColumn(divider, 1);
		divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("BorderBrush"));
		session.Children.Add(divider);

		var controlsPane = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
		Grid.SetColumn(controlsPane, 2);
		session.Children.Add(controlsPane);

		var controlsStack = new StackPanel { Spacing = 8 };
		Grid.SetRow(controlsStack, 0);
		controlsPane.Children.Add(controlsStack);

		controlsStack.Children.Add(CreateLabel(Text("BleTankCalibrationMode")));
		controlsStack.Children.Add(CreateModeComboBox(Text));

		var portionLabel = CreateLabel(Text("BleTankCalibrationPortionSize"));
		portionLabel.Margin = new Thickness(0, 10, 0, 0);
		controlsStack.Children.Add(portionLabel);

		var portionBox = new TextBox();
		portionBox.Bind(TextBox.TextProperty, new ReflectionBinding("ActiveSession.PortionSize") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
		portionBox.Classes.Add("mono");
		controlsStack.Children.Add(portionBox);

		var startVolumeLabel = CreateLabel(Text("BleTankCalibrationStartVolume"));
		startVolumeLabel.Margin = new Thickness(0, 10, 0, 0);
		startVolumeLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.IsDraining"));
		controlsStack.Children.Add(startVolumeLabel);

		var startVolumeBox = CreateStartingVolumeBox();
		startVolumeBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.IsDraining"));
		controlsStack.Children.Add(startVolumeBox);

		var addedVolume = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			ColumnSpacing = 12,
			Margin = new Thickness(0, 18, 0, 0)
		};
		addedVolume.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.HasRows"));
		controlsStack.Children.Add(addedVolume);

		var addedVolumeLabel = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			TextWrapping = TextWrapping.Wrap
		};
		Grid.SetColumn(addedVolumeLabel, 0);
		addedVolumeLabel.Classes.Add("muted");
		addedVolumeLabel.Bind(TextBlock.TextProperty, Text("BleTankCalibrationAddedVolume"));
		addedVolume.Children.Add(addedVolumeLabel);

		var addedVolumeBox = new TextBox
		{
			Width = 110,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		Grid.SetColumn(addedVolumeBox, 1);
		addedVolumeBox.Classes.Add("mono");
		addedVolumeBox.Bind(TextBox.TextProperty, new ReflectionBinding("ActiveSession.AddedVolume") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
		addedVolume.Children.Add(addedVolumeBox);

		var addPortionButton = new Button
		{
			Height = 58,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 18, 0, 0)
		};
		addPortionButton.Classes.Add("accent");
		addPortionButton.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationAddPortion"));
		addPortionButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("ActiveSession.CanAddPortion"));
		addPortionButton.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.AddPortionCommand"));
		controlsStack.Children.Add(addPortionButton);

		var fileInfo = new Border
		{
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(14, 12, 14, 12),
			Margin = new Thickness(0, 10, 0, 0)
		};
		fileInfo.Bind(Border.BackgroundProperty, fileInfo.GetResourceObservable("SubtleBrush"));
		fileInfo.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ActiveSession.HasFile"));
		controlsStack.Children.Add(fileInfo);

		var fileInfoStack = new StackPanel { Spacing = 4 };
		fileInfo.Child = fileInfoStack;

		var liveFile = new TextBlock { FontSize = 11 };
		liveFile.Bind(TextBlock.TextProperty, Text("BleTankCalibrationLiveFile"));
		liveFile.Classes.Add("muted");
		fileInfoStack.Children.Add(liveFile);

		var fileName = new TextBlock
		{
			FontSize = 13,
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		fileName.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.FileName"));
		fileInfoStack.Children.Add(fileName);

		var fileFolder = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
		fileFolder.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.FileFolder"));
		fileFolder.Classes.Add("muted");
		fileInfoStack.Children.Add(fileFolder);

		var saveLimit = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
		saveLimit.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.SensorSaveLimitText"));
		saveLimit.Classes.Add("muted");
		saveLimit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!ActiveSession.CanSaveToSensor"));
		controlsStack.Children.Add(saveLimit);

		var finishButton = new Button
		{
			Height = 58,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Bottom
		};
		Grid.SetRow(finishButton, 1);
		finishButton.Classes.Add("accent");
		finishButton.Bind(ContentControl.ContentProperty, Text("BleTankCalibrationFinish"));
		finishButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("ActiveSession.CanFinish"));
		finishButton.Bind(Button.CommandProperty, new ReflectionBinding("ActiveSession.FinishCommand"));
		controlsPane.Children.Add(finishButton);

		// Device picker
		var pickerScrim = CreateScrim("IsPickerOpen");
		root.Children.Add(pickerScrim);

		var pickerCard = new Border
		{
			CornerRadius = new CornerRadius(22),
			Padding = new Thickness(26),
			Width = 520,
			MaxHeight = 560,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		pickerCard.Classes.Add("card");
		pickerScrim.Child = pickerCard;

		var pickerGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
		pickerCard.Child = pickerGrid;

		var pickerHeader = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(0, 0, 0, 16)
		};
		Grid.SetRow(pickerHeader, 0);
		pickerGrid.Children.Add(pickerHeader);

		var pickerTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(pickerTitle, 0);
		pickerTitle.Bind(TextBlock.TextProperty, new ReflectionBinding("PickerTitle"));
		pickerTitle.Classes.Add("h2");
		pickerHeader.Children.Add(pickerTitle);

		var closePickerButton = new Button
		{
			Padding = new Thickness(6),
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		Grid.SetColumn(closePickerButton, 1);
		closePickerButton.Classes.Add("link");
		closePickerButton.Bind(Button.CommandProperty, new ReflectionBinding("ClosePickerCommand"));
		closePickerButton.Bind(ContentControl.ContentProperty, Text("Cancel"));
		pickerHeader.Children.Add(closePickerButton);

		var pickerScroll = new ScrollViewer
		{
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		Grid.SetRow(pickerScroll, 1);
		pickerGrid.Children.Add(pickerScroll);

		var pickerStack = new StackPanel { Spacing = 8 };
		pickerScroll.Content = pickerStack;

		var pickerEmpty = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 20, 0, 20)
		};
		pickerEmpty.Bind(TextBlock.TextProperty, new ReflectionBinding("PickerEmptyText"));
		pickerEmpty.Classes.Add("muted");
		pickerEmpty.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!PickerHasDevices"));
		pickerStack.Children.Add(pickerEmpty);

		var pickerDevices = new ItemsControl
		{
			ItemTemplate = new FuncDataTemplate<Sensor>((_, _) => BuildSensorItem())
		};
		pickerDevices.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("PickerDevices"));
		pickerStack.Children.Add(pickerDevices);

		var pickerStatus = new TextBlock
		{
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 14, 0, 0)
		};
		Grid.SetRow(pickerStatus, 2);
		pickerStatus.Bind(TextBlock.TextProperty, new ReflectionBinding("PickerStatus"));
		pickerStatus.Classes.Add("muted");
		pickerStatus.Bind(Visual.IsVisibleProperty, new ReflectionBinding("PickerStatus") { Converter = StringConverters.IsNotNullOrEmpty });
		pickerGrid.Children.Add(pickerStatus);

		// Scanning overlay
		var scanningText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
		scanningText.Bind(TextBlock.TextProperty, Text("FlsScanning"));
		scanningText.Classes.Add("h2");
		root.Children.Add(CreateBusyOverlay("PickerBusy", scanningText));

		// Session busy overlay
		var busyText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
		busyText.Bind(TextBlock.TextProperty, new ReflectionBinding("ActiveSession.BusyText"));
		busyText.Classes.Add("h2");
		root.Children.Add(CreateBusyOverlay("ActiveSession.IsBusy", busyText));

		var nameScope = new NameScope();
		NameScope.SetNameScope(view, nameScope);
		nameScope.Complete();
	}

	private static object? FindStaticResource(ComTdTankCalibrationView view, string key)
	{
		// The view's own resource lookup comes first; the application resources are the fallback,
		// and null comes back when neither has the key.
		if (view.TryFindResource(key, out var value))
			return value;
		if (Application.Current is { } app && app.TryFindResource(key, out value))
			return value;
		return null;
	}

	private static TextBlock CreateLabel(ReflectionBinding text)
	{
		var label = new TextBlock();
		label.Bind(TextBlock.TextProperty, text);
		label.Classes.Add("label");
		return label;
	}

	/// <summary>
	/// Item order fixes what ModeIndex means: 0 is filling and 1 is draining. Each call makes a
	/// separate combo, and all of them bind to the same ModeIndex.
	/// </summary>
	private static ComboBox CreateModeComboBox(Func<string, ReflectionBinding> text)
	{
		var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		combo.Bind(SelectingItemsControl.SelectedIndexProperty, new ReflectionBinding("ActiveSession.ModeIndex"));

		var filling = new ComboBoxItem();
		filling.Bind(ContentControl.ContentProperty, text("BleTankCalibrationFilling"));
		combo.Items.Add(filling);

		var draining = new ComboBoxItem();
		draining.Bind(ContentControl.ContentProperty, text("BleTankCalibrationDraining"));
		combo.Items.Add(draining);

		return combo;
	}

	private static TextBox CreateStartingVolumeBox()
	{
		// The binding pushes each keystroke to StartingVolume; "500" is only placeholder text and
		// is never sent to the source.
		var box = new TextBox { PlaceholderText = "500" };
		box.Bind(TextBox.TextProperty, new ReflectionBinding("ActiveSession.StartingVolume") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
		box.Classes.Add("mono");
		return box;
	}

	private static Border CreateScrim(string visibilityPath)
	{
		// The caller sets the child, so the same scrim serves both the picker and the busy
		// overlays.
		var scrim = new Border();
		scrim.Classes.Add("busyScrim");
		scrim.Classes.Add("overlayFade");
		scrim.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
		return scrim;
	}

	private static Border CreateBusyOverlay(string visibilityPath, TextBlock text)
	{
		var scrim = CreateScrim(visibilityPath);

		var stack = new StackPanel
		{
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			Spacing = 18
		};
		scrim.Child = stack;

		stack.Children.Add(CreateSpinner());
		stack.Children.Add(text);
		return scrim;
	}

	private static Grid CreateSpinner()
	{
		var spinner = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
		spinner.Classes.Add("spinnerRing");
		spinner.Classes.Add("spinner");

		spinner.Children.Add(new Ellipse
		{
			Width = 46,
			Height = 46,
			Stroke = new ImmutableSolidColorBrush(0x26DE2A2Bu),
			StrokeThickness = 4
		});

		// The arc runs from top centre (23,2) clockwise to left centre (2,23), which is three
		// quarters of the 46-pixel ring with radius 21.
		var arc = new Path
		{
			StrokeThickness = 4,
			StrokeLineCap = PenLineCap.Round,
			Data = Geometry.Parse("M23,2 A21,21 0 1 1 2,23")
		};
		// Because the stroke follows the AccentBrush resource, the arc picks up theme changes.
		arc.Bind(Shape.StrokeProperty, arc.GetResourceObservable("AccentBrush"));
		spinner.Children.Add(arc);

		return spinner;
	}
}
