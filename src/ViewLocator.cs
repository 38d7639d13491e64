/*
 * Avalonia data template that turns a ViewModelBase into a control by resolving a view type from
 * its type name and instantiating it by reflection. Null data and unresolved names yield
 * placeholder text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ValraDor.MVVM.ViewModels;
using System;


namespace ValraDor;


public class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null) return new TextBlock { Text = "null" };

        // Maps by naming convention, e.g. ValraDor.MVVM.ViewModels.RootViewModel becomes
        // ValraDor.MVVM.Views.RootView; the view needs a public parameterless constructor.
        string fullName = data.GetType().FullName!
        .Replace("ViewModels", "Views", StringComparison.Ordinal)
        .Replace("ViewModel", "View", StringComparison.Ordinal);

        // Without an assembly-qualified name, lookup searches only the calling assembly and core
        // library.
        Type? type = Type.GetType(fullName);
        if (type is not null) return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "Not Found: " + fullName };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
