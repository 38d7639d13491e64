/*
 * Builds, in code, the controls for BleConfiguratorView's device list: a root panel, a content
 * panel with a title and an items list, a horizontal wrap panel that lays out the list, and one
 * card per item. The bindings look up "Title", "Devices" and "." by name on the DataContext at
 * runtime. Each builder takes the service provider and passes it to the builders it calls.
 */
#pragma warning disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Metadata;
using Avalonia.Threading;
using System;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
namespace ValraDor.MVVM.Views
{
    public partial class BleConfiguratorView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_5
        {
            public static object BuildRootPanel(System.IServiceProvider sp)
            {
                var parent = new global::Avalonia.Controls.StackPanel();
                parent.BeginInit();
                // Template priority ranks below a local value, so a local Spacing set later on
                // this panel overrides the 26 pixels.
                parent.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 26d, global::Avalonia.Data.BindingPriority.Template);
                parent.EndInit();
                return parent;
            }

            public static object BuildContentPanel(System.IServiceProvider sp)
            {
                var parent = new global::Avalonia.Controls.StackPanel();
                parent.BeginInit();
                // Set as a plain local value, so this panel places 12 pixels between the title and
                // the device list.
                parent.Spacing = 12d;

                var title = new global::Avalonia.Controls.TextBlock();
                title.BeginInit();
                parent.Children.Add(title);
                // The property is found by name at runtime, so renaming Title on the bound object
                // is not caught when the code is built.
                title.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.ReflectionBinding("Title"));
                title.Classes.Add("h2");
                title.EndInit();

                var devices = new global::Avalonia.Controls.ItemsControl();
                devices.BeginInit();
                parent.Children.Add(devices);
                devices.Bind(global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.ReflectionBinding("Devices"));
                // The ItemsControl calls this factory whenever it needs its panel, and each call
                // creates a new WrapPanel.
                devices.ItemsPanel = new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel>(
                    () => (global::Avalonia.Controls.Panel)BuildWrapPanel(sp));
                // Only BleDeviceInfo items match this template; the card never reads item or scope
                // and gets the item through the DataContext it is given.
                devices.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<global::ValraDor.Modules.BleDeviceInfo>(
                    (item, scope) => (global::Avalonia.Controls.Control)Build_4(sp));
                devices.EndInit();

                parent.EndInit();
                return parent;
            }

            public static object BuildWrapPanel(System.IServiceProvider sp)
            {
                var parent = new global::Avalonia.Controls.WrapPanel();
                parent.BeginInit();
                // With horizontal orientation, cards run left to right and move to a new row when
                // the available width is used up.
                parent.SetValue(global::Avalonia.Controls.WrapPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                parent.EndInit();
                return parent;
            }

            /// <summary>
            /// Shows the device row itself, so the BleDeviceInfo data template of the view's XAML
            /// draws the card.
            /// </summary>
            public static object Build_4(System.IServiceProvider sp)
            {
                var card = new global::Avalonia.Controls.ContentControl();
                card.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Data.ReflectionBinding("."));
                return card;
            }
        }
    }
}
