using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Selvedor.ViewModels;

namespace Selvedor;

/// <summary>Finds the view for a view model by name: Selvedor.ViewModels.XViewModel shows as Selvedor.Views.XView.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null ? new TextBlock { Text = "Not found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
