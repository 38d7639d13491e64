/*
 * Builds templates that show any item as a TextBlock bound by reflection to the item's Label
 * property; five separately created instances serve the view's lists.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace ValraDor.MVVM.Views
{
    /// <summary>
    /// Item templates for the option lists: each option is shown as a text line
    /// bound to its <c>Label</c>.
    /// </summary>
    public partial class BleTwSettingsView
    {
        private static readonly IDataTemplate LabelTemplate1 = CreateLabelTemplate();
        private static readonly IDataTemplate LabelTemplate2 = CreateLabelTemplate();
        private static readonly IDataTemplate LabelTemplate3 = CreateLabelTemplate();
        private static readonly IDataTemplate LabelTemplate4 = CreateLabelTemplate();
        private static readonly IDataTemplate LabelTemplate5 = CreateLabelTemplate();

        /// <summary>
        /// Ignores the item and scope arguments; each build makes a fresh TextBlock that reaches
        /// the item through its data context.
        /// </summary>
        private static IDataTemplate CreateLabelTemplate()
            => new FuncDataTemplate<object>((_, _) => CreateLabelTextBlock());

        private static TextBlock CreateLabelTextBlock()
        {
            var text = new TextBlock();
            // The Label path is resolved at runtime, so a missing property is not caught at
            // compile time.
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            return text;
        }
    }
}
