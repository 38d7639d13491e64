/*
 * Builds this view's vector icons and control templates in code instead of markup. The static
 * factories return DrawingImage icons drawn from path data, FuncControlTemplate instances that
 * rebuild the visuals of a ContentControl and a CheckBox, and a FuncDataTemplate that shows each
 * measurement item as a clickable link. Each template builds fresh controls every time it is
 * applied, and it registers the named parts in the supplied name scope so they can be found by
 * name inside the templated control. Colors are ARGB uint values whose top byte is alpha.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.IO.Ports;
using System.Timers;

namespace ValraDor.MVVM.Views {
    public partial class ThreeDimensionalTankCalibrationView: UserControl {
        /// <summary>
        /// Returns the arrow with an opaque black stroke.
        /// </summary>
        private static DrawingImage CreateBackArrowIcon() {
            return CreateBackArrowIcon(0xFF000000);
        }

        /// <summary>
        /// Returns the same arrow with an opaque white stroke.
        /// </summary>
        private static DrawingImage CreateBackArrowIconLight() {
            return CreateBackArrowIcon(0xFFFFFFFF);
        }

        /// <summary>
        /// The open path runs from (10.34,3) to (5.34,8) and back to (10.34,13), which draws a
        /// chevron pointing left. Round caps and joins soften its ends and its tip.
        /// </summary>
        private static DrawingImage CreateBackArrowIcon(uint color) {
            return new DrawingImage {
                Drawing = new GeometryDrawing {
                    Geometry = Geometry.Parse("M10.3369 13L5.33691 8L10.3369 3"),
                    Pen = new Pen {
                        Brush = new ImmutableSolidColorBrush(color),
                        Thickness = 1.5,
                        LineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    }
                }
            };
        }

        /// <summary>
        /// Children of a DrawingGroup are drawn in the order they are added, so the green disc goes
        /// first and the white tick sits on top of it.
        /// </summary>
        private static DrawingImage CreateCheckCircleIcon() {
            DrawingGroup group = new DrawingGroup();
            // A center of (10,10) with a radius of 10 fills a 20x20 box whose corner is at the
            // origin.
            group.Children.Add(new GeometryDrawing {
                Brush = new ImmutableSolidColorBrush(0xFF118200),
                Geometry = new EllipseGeometry {
                    Center = new Point(10, 10),
                    RadiusX = 10,
                    RadiusY = 10
                }
            });
            // A closed, filled tick shape whose points fall inside the disc.
            group.Children.Add(new GeometryDrawing {
                Brush = new ImmutableSolidColorBrush(0xFFFFFFFF),
                Geometry = Geometry.Parse("M14.6339 8.38388C15.122 7.89573 15.122 7.10427 14.6339 6.61612C14.1457 6.12796 13.3543 6.12796 12.8661 6.61612L8.75 10.7322L7.13388 9.11612C6.64573 8.62796 5.85427 8.62796 5.36612 9.11612C4.87796 9.60427 4.87796 10.3957 5.36612 10.8839L7.86612 13.3839C8.35427 13.872 9.14573 13.872 9.63388 13.3839L14.6339 8.38388Z")
            });
            return new DrawingImage { Drawing = group };
        }

        /// <summary>
        /// The template is a single border that wraps a content presenter, with no visual states of
        /// its own.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreateContentTemplate() {
            return new FuncControlTemplate<ContentControl>((control, scope) => {
                Border border = new Border { Name = "PART_BorderElement" }.RegisterInNameScope(scope);
                // TemplateBinding forwards each property of the templated control, so setting
                // Background or CornerRadius on the control restyles this border.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                // Padding is set on the border, so it insets the content inside the border's
                // background.
                border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                ContentPresenter presenter = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
                // Forwarding Content and ContentTemplate makes the presenter show whatever the
                // control holds.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

                border.Child = presenter;
                return border;
            });
        }

        /// <summary>
        /// The grid has a fixed 16-pixel column for the box, a star column for the label, and an
        /// 8-pixel gap between them.
        /// </summary>
        private static FuncControlTemplate<CheckBox> CreateCheckBoxTemplate() {
            return new FuncControlTemplate<CheckBox>((control, scope) => {
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("16,*"),
                    ColumnSpacing = 8,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The box has a transparent fill (alpha 00) and a light border. Nothing in this
                // template binds IsChecked, so the box and the checkmark can only change through
                // their part names.
                Border box = new Border {
                    Name = "PART_Box",
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFE6E6E8),
                    BorderThickness = new Thickness(1.2),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF)
                }.RegisterInNameScope(scope);

                // With Stretch.Fill, the path bounds (x from 1 to 9, y from 1 to 7, so 8x6) are
                // scaled to 10x8. The checkmark starts hidden.
                Avalonia.Controls.Shapes.Path checkmark = new Avalonia.Controls.Shapes.Path {
                    Name = "PART_Checkmark",
                    Data = Geometry.Parse("M1 4 L4 7 L9 1"),
                    Width = 10,
                    Height = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Stretch = Stretch.Fill,
                    Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    StrokeThickness = 1.5,
                    StrokeLineCap = PenLineCap.Round,
                    IsVisible = false
                }.RegisterInNameScope(scope);
                box.Child = checkmark;
                grid.Children.Add(box);

                // This presenter gets no name and is not registered, unlike the box and the
                // checkmark.
                ContentPresenter presenter = new ContentPresenter {
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(presenter, 1);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                grid.Children.Add(presenter);

                return grid;
            });
        }

        /// <summary>
        /// The item becomes the DataContext, so the plain Field and Label bindings read properties
        /// of each item.
        /// </summary>
        private static FuncDataTemplate<object> CreateMeasurementLinkTemplate() {
            return new FuncDataTemplate<object>((item, scope) => {
                Button button = new Button {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(4, 5, 4, 5)
                };
                button.Classes.Add("link");
                // The command lives on the list's owner and not on the item. The binding therefore
                // climbs to the nearest ItemsControl ancestor and reads FocusMeasurementCommand
                // from that control's DataContext.
                button.Bind(Button.CommandProperty, new Binding("DataContext.FocusMeasurementCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // The item's Field is what gets passed to the command.
                button.Bind(Button.CommandParameterProperty, new Binding("Field"));

                StackPanel panel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                Ellipse dot = new Ellipse {
                    Width = 6,
                    Height = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The fill is resolved from the AccentBrush resource at the dot's place in the
                // tree, and it follows that resource if it changes.
                dot.Bind(Shape.FillProperty, dot.GetResourceObservable("AccentBrush"));
                panel.Children.Add(dot);

                // Wrapping with a 265-pixel cap breaks a long label onto more lines instead of
                // widening the button.
                TextBlock label = new TextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 265
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                panel.Children.Add(label);

                button.Content = panel;
                return button;
            });
        }
    }
}
