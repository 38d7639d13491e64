using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ValraDor.MVVM.ViewModels;
using Avalonia.Layout;

namespace ValraDor.MVVM.Views;

public partial class OfflineBlackBoxView : UserControl
{
}
