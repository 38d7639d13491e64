/*
 * Code-behind for a BLE configurator view. The constructor sets the item templates for the
 * device-group and card lists. Double-tapping a device card selects that device and connects to it
 * through the view model. Two click handlers copy the dashboard MAC or one card's MAC to the
 * clipboard, then show copy feedback on the clicked button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using ValraDor.MVVM;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;

namespace ValraDor.MVVM.Views
{
	public partial class BleConfiguratorView : UserControl
	{
		public BleConfiguratorView()
		{
			InitializeComponent();
			// One root service provider is created here and shared by both group-list builders.
			var sp = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
			DeviceGroupsList.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)XamlClosure_5.BuildRootPanel(sp));
			DeviceGroupsList.ItemTemplate = new FuncDataTemplate<BleDeviceGroup>((_, _) => (Control)XamlClosure_5.BuildContentPanel(sp));
			CardsList.ItemTemplate = new FuncDataTemplate<ConfiguratorCard>((_, _) => BuildActionTile());
		}

		private void DeviceCard_DoubleTapped(object? sender, TappedEventArgs e)
		{
			if (DataContext is not BleConfiguratorViewModel vm
				|| sender is not Button sourceCard
				|| sourceCard.DataContext is not BleDeviceInfo device)
				return;

			if (e.Source is Visual source)
			{
				// Walk up from the tapped element to the card. If a different Button lies between
				// them, the tap was meant for that nested button, so no connect happens.
				for (Visual? current = source;
					current != null && current != sender;
					current = current.GetVisualParent())
				{
					if (current is Button sourceButton && sourceButton != sourceCard)
						return;
				}
			}

			// The device is selected even if the command refuses it, but the event is only marked
			// handled when the connect actually runs.
			vm.SelectedDevice = device;
			if (vm.ConnectDeviceCommand.CanExecute(device))
			{
				vm.ConnectDeviceCommand.Execute(device);
				e.Handled = true;
			}
		}

		private async void CopyMac_Click(object? sender, RoutedEventArgs e)
		{
			// An em dash counts as a placeholder and is never copied.
			if (DataContext is not BleConfiguratorViewModel vm ||
				string.IsNullOrWhiteSpace(vm.Dashboard.MacText) ||
				vm.Dashboard.MacText == "—")
				return;

			var top = TopLevel.GetTopLevel(this);
			if (top?.Clipboard is not IClipboard clip)
				return;

			await clip.SetTextAsync(vm.Dashboard.MacText);
			if (sender is Button btn)
				await CopyFeedback.ShowAsync(btn);
		}

		private async void CopyDeviceMac_Click(object? sender, RoutedEventArgs e)
		{
			// Marked handled first so this click stops bubbling to outer handlers.
			e.Handled = true;
			if (sender is not Button btn || btn.DataContext is not BleDeviceInfo device ||
				string.IsNullOrWhiteSpace(device.CardMac))
				return;

			var top = TopLevel.GetTopLevel(this);
			if (top?.Clipboard is not IClipboard clip)
				return;

			await clip.SetTextAsync(device.CardMac);
			if (sender is Button b)
				await CopyFeedback.ShowAsync(b);
		}
	}
}
