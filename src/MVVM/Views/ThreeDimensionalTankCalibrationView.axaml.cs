/*
 * Code-behind for a tank calibration view that connects its text boxes to a view model. Each
 * TextBox whose Tag holds a field name reports focus and keyboard edits to the model, and the view
 * sets its error style, error label and accessibility help text from the model's answers. The
 * model is attached when DataContext changes or the control enters the visual tree, and detached
 * when it leaves. Error refreshes and focus requests are posted to the UI dispatcher rather than
 * run inline.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using System.ComponentModel;
using System.Linq;

namespace ValraDor.MVVM.Views;

public partial class ThreeDimensionalTankCalibrationView : UserControl
{
    private ThreeDimensionalTankCalibrationViewModel? _model;

    public ThreeDimensionalTankCalibrationView()
    {
        InitializeComponent();
        BackIcon.Source = CreateBackArrowIcon();
        TableDoneIcon.Source = CreateCheckCircleIcon();
        TankIssuesList.ItemTemplate = CreateMeasurementLinkTemplate();
        // The template ignores the row item; each built row receives its item through its data
        // context.
        RowsList.ItemTemplate = new FuncDataTemplate<TdTankTableRow>((_, _) => BuildCalibrationRow());
        DataContextChanged += (_, _) => ConnectModel();
        AttachedToVisualTree += (_, _) => ConnectModel();
        DetachedFromVisualTree += (_, _) => DisconnectModel();
        AddHandler(InputElement.GotFocusEvent, FieldFocused, RoutingStrategies.Bubble);
        AddHandler(TextBox.TextChangedEvent, FieldChanged, RoutingStrategies.Bubble);
    }

    private void ConnectModel()
    {
        // Detaching first keeps a second call, such as a DataContext change followed by
        // attachment, from subscribing the same handlers twice.
        DisconnectModel();
        _model = DataContext as ThreeDimensionalTankCalibrationViewModel;
        if (_model == null)
            return;
        _model.FocusFieldRequested += FocusField;
        _model.PropertyChanged += ModelChanged;
        RefreshErrors();
    }

    private void DisconnectModel()
    {
        if (_model == null)
            return;
        _model.FocusFieldRequested -= FocusField;
        _model.PropertyChanged -= ModelChanged;
        _model = null;
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties change which fields are shown or flagged, so other
        // notifications skip the full rescan.
        if (e.PropertyName is nameof(ThreeDimensionalTankCalibrationViewModel.DesignStep)
            or nameof(ThreeDimensionalTankCalibrationViewModel.TankTab)
            or nameof(ThreeDimensionalTankCalibrationViewModel.TankIssues))
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshErrors);
    }

    private void FieldFocused(object? sender, RoutedEventArgs e)
    {
        if (e.Source is TextBox box && box.Tag is string field && _model != null)
            _model.ActiveField = field;
    }

    private void FieldChanged(object? sender, TextChangedEventArgs e)
    {
        // Requiring keyboard focus means text set by bindings on unfocused boxes is not counted as
        // a user edit.
        if (e.Source is TextBox box && box.Tag is string field && box.IsKeyboardFocusWithin
            && _model != null)
        {
            _model.MarkFieldEdited(field);
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshErrors);
        }
    }

    private void FocusField(string field)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The field name must match a control name; an unknown name does nothing.
            if (this.FindControl<TextBox>(field) is not { } target)
                return;
            target.Focus();
            // Puts the caret at the end; null text gives 0.
            target.CaretIndex = target.Text?.Length ?? 0;
            target.BringIntoView();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void RefreshErrors()
    {
        if (_model == null)
            return;

        // Only boxes currently in the visual tree are updated. A box tagged "Depth" pairs with a
        // TextBlock named "ErrorDepth".
        foreach (TextBox box in this.GetVisualDescendants().OfType<TextBox>())
        {
            if (box.Tag is not string field)
                continue;
            bool invalid = _model.ShouldShowFieldError(field);
            box.Classes.Set("invalid", invalid);
            if (this.FindControl<TextBlock>($"Error{field}") is { } label)
            {
                label.Text = _model.FieldErrorText(field);
                label.IsVisible = invalid;
            }
            // Screen readers hear the error while the field is invalid, otherwise its measurement
            // label.
            box.SetValue(AutomationProperties.HelpTextProperty,
                invalid ? _model.FieldErrorText(field) : _model.MeasurementLabel(field),
                BindingPriority.LocalValue);
        }
    }

    private void ClearViewClicked(object? sender, RoutedEventArgs e)
    {
        if (_model != null)
            _model.IsCutaway = false;
    }

    private void CutawayClicked(object? sender, RoutedEventArgs e)
    {
        if (_model != null)
            _model.IsCutaway = true;
    }
}
