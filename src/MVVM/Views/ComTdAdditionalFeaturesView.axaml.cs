using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace ValraDor.MVVM.Views;

public partial class ComTdAdditionalFeaturesView : UserControl
{
    public ComTdAdditionalFeaturesView()
    {
        InitializeComponent();
    }
}
