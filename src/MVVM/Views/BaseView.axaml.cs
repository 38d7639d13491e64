using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValraDor.MVVM.Views;

public partial class BaseView : UserControl
{
    public BaseView()
    {
        this.InitializeComponent();
    }
}
