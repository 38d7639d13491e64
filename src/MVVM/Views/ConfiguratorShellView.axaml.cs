using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views
{
    public partial class ConfiguratorShellView : UserControl
    {
        private ConfiguratorShellViewModel? _subscribed;
        private LogWindow? _logWindow;

        public ConfiguratorShellView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            if (DataContext is ConfiguratorShellViewModel vm)
            {
                _subscribed = vm;
                // Defensive: drop any prior subscription before binding so a
                // re-attach (or repeated inclusion) never stacks the handler.
                _subscribed.LogRequested -= ShowLog;
                _subscribed.LogRequested += ShowLog;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Detaching unhooks the handler so the view model holds no reference to this view once
            // it leaves the tree.
            if (_subscribed != null)
            {
                _subscribed.LogRequested -= ShowLog;
                _subscribed = null;
            }

            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Re-binds the Log handler whenever the shell's DataContext changes, so Show Log
        /// always opens the log of the current view model.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unhook the previous view model first, or it would keep opening the log after the
            // DataContext moves on.
            if (_subscribed != null)
                _subscribed.LogRequested -= ShowLog;

            _subscribed = DataContext as ConfiguratorShellViewModel;

            if (_subscribed != null)
                _subscribed.LogRequested += ShowLog;
        }

        private void ShowLog(object? logViewModel)
        {
            // Only a visible Window host can own the log window; inside any other top level, or
            // while hidden, the request is ignored.
            if (TopLevel.GetTopLevel(this) is not Window host || !host.IsVisible) return;

            if (_logWindow is not null)
            {
                // A second Log click re-targets the existing window at the newly-open module's log.
                _logWindow.DataContext = logViewModel;
                _logWindow.Activate();
                return;
            }

            // Only one log window exists per shell; it is owned by the host so it centers on it
            // and follows it.
            _logWindow = new LogWindow
            {
                Title = LanguageManager.GetString("ConfiguratorLogTitle"),
                DataContext = logViewModel,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Clearing the field on close makes the next Log click build a fresh window instead of
            // re-targeting a closed one.
            _logWindow.Closed += (_, _) => _logWindow = null;
            _logWindow.Show(host);
            _logWindow.Activate();
        }

        private void TopBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Pressing the top bar starts a window drag.
            WindowDrag.TryBeginDrag(this, e);
        }
    }
}
