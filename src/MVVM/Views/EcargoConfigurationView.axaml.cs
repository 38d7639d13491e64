/*
 * Drives an editor for eCargo configurations from its code-behind. It opens, creates and exports
 * `.ecargo` files through the platform storage pickers. Before unsaved edits are replaced, it asks
 * for confirmation in a modal dialog. Each handler acts only when the DataContext is an
 * EcargoConfigurationViewModel. Files pass to `vm.Load` or come from `vm.Export` as whole text,
 * and exceptions become the view model's status message. Static helpers supply item templates and
 * panels, and `T` fetches localised strings from LanguageManager.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ValraDor.MVVM.ViewModels;
using ValraDor.Modules;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ValraDor.MVVM.Views;

public partial class EcargoConfigurationView : UserControl
{
    public EcargoConfigurationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns quietly without a view model or storage provider. Otherwise it asks before dropping
    /// dirty edits, reads the chosen file in full as text and hands it to `vm.Load`. Read or load
    /// failures end up as the status.
    /// </summary>
    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EcargoConfigurationViewModel vm ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        // ConfirmDiscardAsync gives false when the view has no owning Window, so a dirty document
        // then stays loaded.
        if (vm.IsDirty && !await ConfirmDiscardAsync())
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("EcargoOpenDialog"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("eCargo") { Patterns = ["*.ecargo"] }]
        });

        // Cancelling the picker gives an empty list.
        if (files.Count == 0)
        {
            return;
        }

        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            vm.Load(await reader.ReadToEndAsync());
        }
        catch (Exception ex)
        {
            vm.SetStatus(ex.Message);
        }
    }

    private async void New_Click(object? sender, RoutedEventArgs e)
    {
        // The check short-circuits, so the question appears only when `IsDirty` is set, and a
        // clean document is replaced at once.
        if (DataContext is EcargoConfigurationViewModel vm && (!vm.IsDirty || await ConfirmDiscardAsync()))
        {
            vm.New();
        }
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EcargoConfigurationViewModel vm ||
            TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        try
        {
            // Serialising happens before the picker opens, so an Export exception shows no dialog
            // and goes straight to the status.
            var json = vm.Export();
            // A blank or whitespace Name suggests "configuration.ecargo", while Name "Truck"
            // suggests "Truck.ecargo".
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = T("EcargoExportDialog"),
                SuggestedFileName = string.IsNullOrWhiteSpace(vm.Name) ? "configuration.ecargo" : vm.Name + ".ecargo",
                FileTypeChoices = [new FilePickerFileType("eCargo") { Patterns = ["*.ecargo"] }]
            });

            // Null means the user cancelled, so nothing is written and the status is left alone.
            if (file is null)
            {
                return;
            }

            await using var stream = await file.OpenWriteAsync();
            // The writer is disposed before the stream, which flushes the text into it. A failure
            // there still reaches the catch and overwrites the exported status.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(json);
            vm.SetStatus(T("EcargoStatusExported"));
        }
        catch (Exception ex)
        {
            vm.SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// The axle travels in the clicked Button's Tag. Other senders, or a Tag of another type, are
    /// ignored.
    /// </summary>
    private void GenerateFormula_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is EcargoConfigurationViewModel vm &&
            sender is Button { Tag: EditableAxle axle })
        {
            vm.GenerateFormula(axle);
        }
    }

    /// <summary>
    /// Builds the dialog in code, where true means discard. Without an owning Window, it is treated
    /// as cancel.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return false;
        }

        var cancel = new Button { Content = T("EcargoCancel"), MinWidth = 96.0 };
        var discard = new Button { Content = T("EcargoDiscard"), MinWidth = 120.0 };
        discard.Classes.Add("accent");
        var panel = new StackPanel { Margin = new Thickness(20.0), Spacing = 14.0 };
        panel.Children.Add(new TextBlock { Text = T("EcargoDiscardQuestion") });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8.0,
            Children = { cancel, discard }
        });

        var dialog = new Window
        {
            Title = T("EcargoUnsavedChanges"),
            Width = 380.0,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        // Each button closes the dialog with its own result, which ShowDialog hands back to the
        // caller.
        cancel.Click += (_, _) => dialog.Close(false);
        discard.Click += (_, _) => dialog.Close(true);
        return await dialog.ShowDialog<bool>(owner);
    }

    private static string T(string key) =>
        LanguageManager.GetString(key);

    private static IDataTemplate CreateVehicleLayoutTemplate() => BuildLayoutAxleTemplate();
    private static IDataTemplate CreateVehicleArtworkAxleTemplate() => BuildArtworkAxleTemplate();
    /// <summary>
    /// The item template ignores its data and builds a fresh label for each item.
    /// </summary>
    private static IDataTemplate CreateVehicleTypeItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildLabelText());
    private static Panel? CreateVehicleArtworkAxlesPanel() => BuildCanvasItemsPanel();
    private static Panel? CreateVehicleLayoutPanel() => BuildHorizontalItemsPanel();

    /// <summary>
    /// The axle card finds this view, its resources and its click handler through the root object.
    /// </summary>
    private Control BuildAxleRow() => (Control)XamlClosure_22.Build_7(new RootObjectProvider(this));

    private partial class XamlClosure_22
    {
        /// <summary>
        /// Both builders ignore the service provider and return a new label from BuildLabelText.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider) => BuildLabelText();
        public static object Build_9(IServiceProvider serviceProvider) => BuildLabelText();
    }

    /// <summary>
    /// Serves the view as both root and intermediate root. Only IRootObjectProvider requests get
    /// this object back, and any other service type yields null.
    /// </summary>
    private sealed class RootObjectProvider(EcargoConfigurationView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
