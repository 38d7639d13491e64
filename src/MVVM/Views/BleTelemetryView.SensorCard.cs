/*
 * Builds, in code, the visual tree for one sensor card: a header row with the source name, the
 * connection state, a busy indicator and three command buttons, and a body row with a sensor
 * dashboard plus an overlay for the inactive state. Every element binds by property path against
 * the data context the card receives, so the card object itself keeps no state. Localized text
 * comes from the application resource "Lang", looked up once per Build call and passed to the
 * helpers as their binding source.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValraDor.MVVM.Views
{
    public partial class BleTelemetryView : UserControl
    {
        private static class TelemetryCardTemplate
        {
            /// <summary>
            /// Immutable brushes are shared by every card built, because one immutable brush
            /// instance can be assigned to many controls.
            /// </summary>
            private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFFDE2A2B);
            private static readonly IBrush AccentLightBrush = new ImmutableSolidColorBrush(0xFFFFF7F7);
            private static readonly IBrush InactiveBackgroundBrush = new ImmutableSolidColorBrush(0xFFFDECEC);
            private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFF);

            public static object Build(IServiceProvider serviceProvider)
            {
                // The lookup yields null when there is no current application or no such resource.
                // The value is resolved once at build time, and the bindings keep the object found
                // at that moment.
                var lang = Application.Current?.FindResource("Lang");

                var sourceText = new TextBlock { FontWeight = FontWeight.SemiBold };
                sourceText.Bind(TextBlock.TextProperty, new ReflectionBinding("SourceText"));

                var stateText = new TextBlock { FontSize = 11 };
                stateText.Classes.Add("muted");
                stateText.Bind(TextBlock.TextProperty, new ReflectionBinding("ConnectionStateText"));

                var busyBar = new ProgressBar
                {
                    Width = 54,
                    Height = 4,
                    IsIndeterminate = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The bar is indeterminate, so it needs no progress value. It only shows while
                // IsBusy is true.
                busyBar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));

                var stateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                stateRow.Children.Add(stateText);
                stateRow.Children.Add(busyBar);

                var titlePanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                titlePanel.Children.Add(sourceText);
                titlePanel.Children.Add(stateRow);

                // The title panel stays in the default column 0, the star column that takes the
                // leftover width. The Auto columns 1 to 3 hold the buttons, placed by the column
                // index passed to CreateCardButton.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                    ColumnSpacing = 6
                };
                Grid.SetRow(header, 0);
                header.Children.Add(titlePanel);
                header.Children.Add(CreateCardButton(1, "←", "BleTelemetryMoveLeft", "MoveLeftCommand", AccentLightBrush, AccentBrush, lang));
                header.Children.Add(CreateCardButton(2, "→", "BleTelemetryMoveRight", "MoveRightCommand", AccentLightBrush, AccentBrush, lang));
                // Remove swaps the colours of the two move buttons, taking the accent fill with
                // white text.
                header.Children.Add(CreateCardButton(3, "×", "Remove", "RemoveCommand", AccentBrush, WhiteBrush, lang));

                var details = new Border();
                Grid.SetRow(details, 1);
                // Binding opacity lets the view model dim the dashboard without hiding it.
                details.Bind(Visual.OpacityProperty, new ReflectionBinding("DetailsOpacity"));
                var dashboard = new BleSensorDashboardView();
                details.Child = dashboard;
                // The dashboard gets the nested Dashboard object as its data context rather than
                // inheriting the card's own context.
                dashboard.Bind(StyledElement.DataContextProperty, new ReflectionBinding("Dashboard"));

                var inactiveState = new TextBlock { FontWeight = FontWeight.SemiBold };
                inactiveState.Bind(TextBlock.TextProperty, new ReflectionBinding("ConnectionStateText"));

                var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
                errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                errorText.Classes.Add("muted");
                // The state line always shows, but the error text shows only while IsOffline is
                // true.
                errorText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsOffline"));

                var inactiveText = new StackPanel { Spacing = 2 };
                inactiveText.Children.Add(inactiveState);
                inactiveText.Children.Add(errorText);

                var reconnectButton = new Button();
                // The text stack stays in star column 0, so it can wrap while the button keeps its
                // natural width.
                Grid.SetColumn(reconnectButton, 1);
                reconnectButton.Classes.Add("accent");
                reconnectButton.Bind(ContentControl.ContentProperty, LangBinding("BleTelemetryReconnect", lang));
                reconnectButton.Bind(Button.CommandProperty, new ReflectionBinding("ReconnectCommand"));
                reconnectButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowReconnect"));

                var inactiveGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8
                };
                inactiveGrid.Children.Add(inactiveText);
                inactiveGrid.Children.Add(reconnectButton);

                // The overlay shares row 1 with the details. ZIndex 1 draws it above the
                // dashboard, and its centred alignment covers only its own height, not the whole
                // row.
                var inactiveOverlay = new Border
                {
                    ZIndex = 1,
                    Background = InactiveBackgroundBrush,
                    BorderBrush = AccentBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12)
                };
                Grid.SetRow(inactiveOverlay, 1);
                inactiveOverlay.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDetailsInactive"));
                inactiveOverlay.VerticalAlignment = VerticalAlignment.Center;
                inactiveOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
                inactiveOverlay.Child = inactiveGrid;

                // With rows "Auto,*", the header takes its content height and the details fill
                // what remains.
                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    RowSpacing = 12
                };
                layout.Children.Add(header);
                layout.Children.Add(details);
                layout.Children.Add(inactiveOverlay);

                // The "card" class hooks the border into any matching style selectors.
                var card = new Border { Padding = new Thickness(16) };
                card.Classes.Add("card");
                card.Child = layout;
                return card;
            }

            /// <summary>
            /// The border is always AccentBrush whatever brushes are passed. Only the fill and the
            /// text colour vary between the buttons.
            /// </summary>
            private static Button CreateCardButton(int column, string content, string toolTipKey, string commandPath, IBrush background, IBrush foreground, object? lang)
            {
                var button = new Button { Content = content };
                Grid.SetColumn(button, column);
                button.Bind(ToolTip.TipProperty, LangBinding(toolTipKey, lang));
                button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
                button.Background = background;
                button.BorderBrush = AccentBrush;
                button.BorderThickness = new Thickness(1);
                button.Foreground = foreground;
                button.CornerRadius = new CornerRadius(10);
                button.Padding = new Thickness(10, 5);
                button.FontWeight = FontWeight.Bold;
                return button;
            }

            private static ReflectionBinding LangBinding(string key, object? lang)
            {
                // A bracketed path is an indexer path, so key "Remove" becomes "[Remove]" and
                // reads lang["Remove"]. Setting Source makes it read from lang instead of the
                // card's data context.
                return new ReflectionBinding($"[{key}]") { Source = lang };
            }
        }
    }
}
