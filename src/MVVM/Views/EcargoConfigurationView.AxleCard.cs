/*
 * Builds, in code, the card that edits one axle: a bordered stack with a header, a sensor list, an
 * LLS output section, a formula row, a steering-data section, a lift-axle threshold and
 * calibration rows. Build_7 gets the hosting EcargoConfigurationView from the root object provider
 * and looks up its "Strings" resource once. Each binding then reads from one of three places: the
 * card's own data context, the strings resource by indexer key, or the DataContext of the nearest
 * ancestor UserControl. Local helpers make captions, inputs, labelled fields, column grids and
 * shaded sections, so repeated blocks are built the same way. Most blocks hide themselves through
 * an IsVisible binding to a Shows… flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValraDor.MVVM.Views;

public partial class EcargoConfigurationView : UserControl
{
	private partial class XamlClosure_22
	{
		/// <summary>
		/// Returns the card Border. The provider must supply an IRootObjectProvider whose root is
		/// an EcargoConfigurationView, because the cast and the null-forgiving access throw
		/// otherwise. The same provider is handed on to Build_8 and Build_9 for the combo item
		/// templates.
		/// </summary>
		public static object Build_7(IServiceProvider serviceProvider)
		{
			var rootProvider = (IRootObjectProvider?)serviceProvider.GetService(typeof(IRootObjectProvider));
			var view = (EcargoConfigurationView)rootProvider!.RootObject;
			// Looked up once and captured by StringsBinding, so every string binding in this card
			// shares this one source object.
			object? strings = view.FindResource("Strings");

			// Path is resolved against the DataContext inherited by the card, which is the item
			// the template is applied to.
			ReflectionBinding DataBinding(string path) => new ReflectionBinding { Path = path };

			// Paths here are indexer keys such as "[EcargoAxleRole]", resolved against the strings
			// resource instead of the data context.
			ReflectionBinding StringsBinding(string path) => new ReflectionBinding { Path = path, Source = strings };

			// Reaches past the item to the DataContext of the nearest UserControl ancestor, so
			// these values come from the enclosing view's model, not from the axle item. For
			// example, ViewBinding("L1") becomes path "DataContext.L1" on that ancestor.
			ReflectionBinding ViewBinding(string path) => new ReflectionBinding
			{
				Path = "DataContext." + path,
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
			};

			// cssClass picks a style class such as "label", "muted" or "h2". Wrapping is turned on
			// only for longer help and summary text.
			TextBlock Caption(string cssClass, BindingBase text, bool wrap = false)
			{
				var textBlock = new TextBlock { Classes = { cssClass } };
				textBlock.Bind(TextBlock.TextProperty, text);
				if (wrap)
				{
					textBlock.TextWrapping = TextWrapping.Wrap;
				}
				return textBlock;
			}

			// Column 0 is the grid default, so SetColumn is skipped for it. A null placeholder
			// leaves the box's own placeholder text untouched.
			TextBox Input(BindingBase text, string? placeholder = null, int column = 0)
			{
				var input = new TextBox();
				if (column > 0)
				{
					Grid.SetColumn(input, column);
				}
				if (placeholder != null)
				{
					input.PlaceholderText = placeholder;
				}
				input.Bind(TextBox.TextProperty, text);
				return input;
			}

			// Stacks a caption above an input. The inner Input always uses column 0 because the
			// StackPanel, not the TextBox, is what sits in the grid. When isVisible is given, it
			// hides the label and the input together.
			StackPanel Field(int column, BindingBase label, BindingBase text, string? placeholder = null, BindingBase? isVisible = null)
			{
				var field = new StackPanel { Spacing = 3 };
				if (column > 0)
				{
					Grid.SetColumn(field, column);
				}
				if (isVisible != null)
				{
					field.Bind(Visual.IsVisibleProperty, isVisible);
				}
				field.Children.Add(Caption("label", label));
				field.Children.Add(Input(text, placeholder));
				return field;
			}

			// definitions uses Avalonia's column string syntax. For example, "Auto,*,Auto" gives
			// two columns sized to their content around one column that takes the remaining width.
			Grid Columns(string definitions) => new Grid
			{
				ColumnDefinitions = new ColumnDefinitions(definitions),
				ColumnSpacing = 8,
			};

			Border Section(BindingBase isVisible)
			{
				// In ARGB form, 0x0A000000 is black at alpha 10 of 255, which gives a faint tint
				// behind the section.
				var section = new Border
				{
					Background = new ImmutableSolidColorBrush(0x0A000000u),
					CornerRadius = new CornerRadius(8),
					Padding = new Thickness(10),
				};
				section.Bind(Visual.IsVisibleProperty, isVisible);
				return section;
			}

			// The bottom margin of 10 keeps stacked cards apart.
			var card = new Border
			{
				Classes = { "card" },
				Padding = new Thickness(14),
				Margin = new Thickness(0, 0, 0, 10),
			};
			var content = new StackPanel { Spacing = 8 };
			card.Child = content;

			// The header has three columns: the role label sized to its content, the type combo
			// filling the middle, and the remove button.
			var header = Columns("Auto,*,Auto");
			var roleLabel = Caption("label", StringsBinding("[EcargoAxleRole]"));
			Grid.SetColumn(roleLabel, 0);
			roleLabel.VerticalAlignment = VerticalAlignment.Center;
			header.Children.Add(roleLabel);

			var typeBox = new ComboBox();
			Grid.SetColumn(typeBox, 1);
			// The combo lists the AxleTypes items and compares each item's Key, not the whole
			// item, with the axle's Type.
			typeBox.Bind(ItemsControl.ItemsSourceProperty, DataBinding("AxleTypes"));
			typeBox.SelectedValueBinding = DataBinding("Key");
			typeBox.Bind(SelectingItemsControl.SelectedValueProperty, DataBinding("Type"));
			// A new control is built by Build_8 for each item shown. Both template arguments are
			// ignored, so the item reaches that control only through its inherited data context.
			typeBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_8(serviceProvider));
			header.Children.Add(typeBox);

			var removeButton = new Button();
			Grid.SetColumn(removeButton, 2);
			removeButton.Bind(ContentControl.ContentProperty, StringsBinding("[EcargoRemoveAxle]"));
			removeButton.Bind(Button.CommandProperty, DataBinding("RemoveCommand"));
			header.Children.Add(removeButton);
			content.Children.Add(header);

			content.Children.Add(Caption("muted", DataBinding("LocationLabel")));
			content.Children.Add(Caption("muted", DataBinding("TypeLabel"), wrap: true));

			var sensors = new StackPanel { Spacing = 4 };
			sensors.Bind(Visual.IsVisibleProperty, DataBinding("ShowsSensors"));
			sensors.Children.Add(Caption("label", StringsBinding("[EcargoMeasuredSensors]")));
			var blocks = new ItemsControl();
			blocks.Bind(ItemsControl.ItemsSourceProperty, DataBinding("Blocks"));
			// If BlockTemplate is missing or is not an IDataTemplate, the as-cast leaves
			// ItemTemplate null instead of throwing.
			blocks.ItemTemplate = view.FindResource("BlockTemplate") as IDataTemplate;
			sensors.Children.Add(blocks);
			var addSensorButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
			addSensorButton.Bind(ContentControl.ContentProperty, StringsBinding("[EcargoAddSensor]"));
			addSensorButton.Bind(Button.CommandProperty, DataBinding("AddBlockCommand"));
			sensors.Children.Add(addSensorButton);
			content.Children.Add(sensors);

			// The LLS section appears only while the axle's ShowsLls is true.
			var lls = Section(DataBinding("ShowsLls"));
			var llsContent = new StackPanel { Spacing = 7 };
			lls.Child = llsContent;
			llsContent.Children.Add(Caption("label", StringsBinding("[EcargoLlsOutput]")));
			llsContent.Children.Add(Caption("muted", StringsBinding("[EcargoLlsHelp]"), wrap: true));
			var llsGrid = Columns("*,*");
			var primaryOutput = new StackPanel { Spacing = 3 };
			primaryOutput.Children.Add(Caption("label", StringsBinding("[EcargoPrimaryOutput]")));
			var modeBox = new ComboBox();
			modeBox.Bind(ItemsControl.ItemsSourceProperty, DataBinding("LlsModes"));
			modeBox.SelectedValueBinding = DataBinding("Key");
			modeBox.Bind(SelectingItemsControl.SelectedValueProperty, DataBinding("LlsMode"));
			modeBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_9(serviceProvider));
			primaryOutput.Children.Add(modeBox);
			llsGrid.Children.Add(primaryOutput);
			// The address field sits in column 1, beside the mode picker in column 0.
			llsGrid.Children.Add(Field(1, StringsBinding("[EcargoPrimaryAddress]"), DataBinding("LlsAddress")));
			llsContent.Children.Add(llsGrid);
			var additionalOutput = new CheckBox();
			additionalOutput.Bind(ContentControl.ContentProperty, StringsBinding("[EcargoAdditionalOutput]"));
			additionalOutput.Bind(ToggleButton.IsCheckedProperty, DataBinding("IsAdditionalOutputEnabled"));
			llsContent.Children.Add(additionalOutput);
			// This field's visibility follows ShowsAdditionalAddress, not the checkbox above. Any
			// link between IsAdditionalOutputEnabled and that flag lies in the data context, not
			// in this code.
			llsContent.Children.Add(Field(0, StringsBinding("[EcargoAdditionalAddress]"), DataBinding("AdditionalAddress"), isVisible: DataBinding("ShowsAdditionalAddress")));
			llsContent.Children.Add(Caption("muted", DataBinding("LlsSummary"), wrap: true));
			content.Children.Add(lls);

			var formulaRow = Columns("*,Auto");
			// The whole row, holding the formula box and the generate button, hides with
			// ShowsFormula.
			formulaRow.Bind(Visual.IsVisibleProperty, DataBinding("ShowsFormula"));
			var formulaBox = new TextBox();
			Grid.SetColumn(formulaBox, 0);
			formulaBox.Bind(TextBox.PlaceholderTextProperty, StringsBinding("[EcargoFormula]"));
			formulaBox.Bind(TextBox.TextProperty, DataBinding("Formula"));
			formulaRow.Children.Add(formulaBox);
			var generateButton = new Button();
			Grid.SetColumn(generateButton, 1);
			generateButton.Bind(ContentControl.ContentProperty, StringsBinding("[EcargoGenerateFormula]"));
			// An empty ReflectionBinding puts the card's data context itself into Tag, which makes
			// the axle item available from the clicked button.
			generateButton.Bind(Control.TagProperty, new ReflectionBinding());
			// Direct and Bubble are both listed, so the view's GenerateFormula_Click handler runs
			// for the click raised on this button.
			generateButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(view.GenerateFormula_Click), RoutingStrategies.Direct | RoutingStrategies.Bubble);
			generateButton.Bind(Visual.IsVisibleProperty, DataBinding("ShowsFormulaGenerator"));
			formulaRow.Children.Add(generateButton);
			content.Children.Add(formulaRow);

			// Shares the ShowsFormulaGenerator flag with the generate button, so the steering
			// inputs appear exactly when the button does.
			var steering = Section(DataBinding("ShowsFormulaGenerator"));
			var steeringContent = new StackPanel { Spacing = 10 };
			steering.Child = steeringContent;
			steeringContent.Children.Add(Caption("h2", StringsBinding("[EcargoCalculatedSteeringData]")));
			steeringContent.Children.Add(Caption("muted", StringsBinding("[EcargoSteeringHelp]"), wrap: true));
			steeringContent.Children.Add(Caption("label", StringsBinding("[EcargoGeometry]")));

			var geometry = Columns("*,*,*");
			// L1 is shown only when HasTwoFrontAxles is true. The "cm" placeholder shows the unit
			// expected in each geometry box.
			geometry.Children.Add(Field(0, StringsBinding("[EcargoL1]"), ViewBinding("L1"), "cm", ViewBinding("HasTwoFrontAxles")));
			geometry.Children.Add(Field(1, StringsBinding("[EcargoL2]"), ViewBinding("L2"), "cm"));
			geometry.Children.Add(Field(2, StringsBinding("[EcargoL3]"), ViewBinding("L3"), "cm"));
			steeringContent.Children.Add(geometry);

			steeringContent.Children.Add(Caption("label", StringsBinding("[EcargoEmptyMasses]")));
			var emptyMasses = Columns("*,*,*");
			emptyMasses.Children.Add(Field(0, StringsBinding("[EcargoEmptyVehicleMass]"), ViewBinding("TotalMass")));
			// The labels are bound through ViewBinding as well, so their text comes from the view
			// model rather than from the strings resource.
			emptyMasses.Children.Add(Field(1, ViewBinding("M0Label"), ViewBinding("M0")));
			emptyMasses.Children.Add(Field(2, ViewBinding("M1Label"), ViewBinding("M1")));
			steeringContent.Children.Add(emptyMasses);

			var axleMasses = Columns("*,*,*");
			// Each axle-mass field has its own Shows flag, so the number of mass inputs follows
			// the enclosing view's model.
			axleMasses.Children.Add(Field(0, ViewBinding("M2Label"), ViewBinding("M2"), isVisible: ViewBinding("ShowsM2")));
			axleMasses.Children.Add(Field(1, ViewBinding("M3Label"), ViewBinding("M3"), isVisible: ViewBinding("ShowsM3")));
			axleMasses.Children.Add(Field(2, ViewBinding("M4Label"), ViewBinding("M4"), isVisible: ViewBinding("ShowsM4")));
			steeringContent.Children.Add(axleMasses);

			var coefficients = new StackPanel { Spacing = 3 };
			// The four formula coefficients are shown only when HasTwoFrontAxles is true, the same
			// condition used for L1.
			coefficients.Bind(Visual.IsVisibleProperty, ViewBinding("HasTwoFrontAxles"));
			coefficients.Children.Add(Caption("label", StringsBinding("[EcargoFormulaCoefficients]")));
			var coefficientGrid = Columns("*,*,*,*");
			// The first input keeps column 0. The single letters serve as placeholders naming each
			// coefficient.
			coefficientGrid.Children.Add(Input(ViewBinding("A"), "a"));
			coefficientGrid.Children.Add(Input(ViewBinding("B"), "b", 1));
			coefficientGrid.Children.Add(Input(ViewBinding("C"), "c", 2));
			coefficientGrid.Children.Add(Input(ViewBinding("D"), "d", 3));
			coefficients.Children.Add(coefficientGrid);
			steeringContent.Children.Add(coefficients);
			content.Children.Add(steering);

			var liftAxle = new StackPanel { Spacing = 3 };
			// The threshold input appears only while ShowsLazyThreshold is true on the axle item.
			liftAxle.Bind(Visual.IsVisibleProperty, DataBinding("ShowsLazyThreshold"));
			liftAxle.Children.Add(Caption("label", StringsBinding("[EcargoLiftAxleThreshold]")));
			var thresholdBox = new TextBox();
			thresholdBox.Bind(TextBox.PlaceholderTextProperty, StringsBinding("[EcargoLiftAxleThresholdHint]"));
			thresholdBox.Bind(TextBox.TextProperty, DataBinding("LazyThreshold"));
			liftAxle.Children.Add(thresholdBox);
			content.Children.Add(liftAxle);

			var calibration = new StackPanel { Spacing = 4 };
			calibration.Bind(Visual.IsVisibleProperty, DataBinding("ShowsCalibration"));
			calibration.Children.Add(Caption("label", StringsBinding("[EcargoCalibration]")));
			var calibrationRows = new ItemsControl();
			calibrationRows.Bind(ItemsControl.ItemsSourceProperty, DataBinding("Calibration"));
			// As with BlockTemplate, a missing TarTemplate resource leaves ItemTemplate null
			// instead of throwing.
			calibrationRows.ItemTemplate = view.FindResource("TarTemplate") as IDataTemplate;
			calibration.Children.Add(calibrationRows);
			var addCalibrationButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
			addCalibrationButton.Bind(ContentControl.ContentProperty, StringsBinding("[EcargoAddCalibration]"));
			addCalibrationButton.Bind(Button.CommandProperty, DataBinding("AddCalibrationCommand"));
			calibration.Children.Add(addCalibrationButton);
			content.Children.Add(calibration);

			// The card is returned as object, so the caller casts it, as the combo templates do
			// with (Control).
			return card;
		}
	}
}
