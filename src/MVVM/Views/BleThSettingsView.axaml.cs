/*
 * Avalonia user control that loads its paired XAML layout when constructed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace ValraDor.MVVM.Views;

public partial class BleThSettingsView : UserControl
{
    /// <summary>
    /// The generated InitializeComponent call builds the visual tree from the markup.
    /// </summary>
    public BleThSettingsView()
        => InitializeComponent();
}
