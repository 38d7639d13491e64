/*
 * Offers a choice between two calibration workflows and a way back, and each command runs the
 * callback its creator passed in. The title is read from the language manager and is announced
 * again whenever the app language changes.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class TankCalibrationWorkflowChoiceViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    public TankCalibrationWorkflowChoiceViewModel(Action mathematical, Action threeDimensional, Action back)
    {
        MathematicalCommand = new RelayCommand(mathematical);
        ThreeDimensionalCommand = new RelayCommand(threeDimensional);
        BackCommand = new RelayCommand(back);
        // This handler holds a reference to the instance until Dispose removes it.
        AppBus.LanguageChanged += RefreshTexts;
    }
    public ICommand MathematicalCommand { get; }
    public ICommand ThreeDimensionalCommand { get; }
    public ICommand BackCommand { get; }
    public string Title => LanguageManager.GetString("TankCalibrationWorkflowTitle");
    public void RefreshTexts() => OnPropertyChanged(nameof(Title));
    public void Dispose() => AppBus.LanguageChanged -= RefreshTexts;
}
