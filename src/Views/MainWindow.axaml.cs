/*
 * Connects the main window to its view model and runs its dialogs. When the DataContext becomes a
 * MainWindowViewModel, the window gives it a confirmation callback and a clipboard writer, so the
 * view model can ask the user or copy text without referring to the view. F1 and the Help and
 * About handlers open modal dialogs, and any HelpTarget a dialog returns is passed to the view
 * model's NavigateToAsync.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Selvedor.Models;
using Selvedor.ViewModels;

namespace Selvedor.Views;

/// <summary>The window's shell: Help, About, confirmations and links.</summary>
public partial class MainWindow
{
    private static readonly Uri WebsiteUri = new("https://www.product.example/");

    public MainWindow()
    {
        InitializeComponent();
        KeyDown += (_, args) =>
        {
            if (args.Key == Key.F1 && args.KeyModifiers == KeyModifiers.None)
            {
                // Marking the key as handled stops other handlers from also acting on this F1
                // press.
                args.Handled = true;
                OpenHelp(this, new RoutedEventArgs());
            }
        };
        DataContextChanged += (_, _) =>
        {
            // This runs on every DataContext change, so a view model assigned later also receives
            // both callbacks.
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.ConfirmHistoryDeletion = ConfirmAsync;
                viewModel.ClipboardWriter = text => Clipboard!.SetTextAsync(text);
            }
        };
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    /// <summary>Shows a confirmation dialog over this window; true when the user confirms.</summary>
    internal async Task<bool> ConfirmAsync(string title, string detail)
    {
        var result = await new ConfirmationDialog(title, detail).ShowDialog<bool?>(this);
        // A dialog closed without a result returns null, which counts as not confirmed.
        return result == true;
    }

    private async void OpenHelp(object? sender, RoutedEventArgs args)
    {
        var target = await new HelpDialog(new HelpViewModel(ViewModel?.ActiveSection)).ShowDialog<HelpTarget?>(this);
        // Navigation happens only when the dialog returned a target and a view model is still
        // present after the dialog closes.
        if (target is { } destination && ViewModel is { } viewModel)
            await viewModel.NavigateToAsync(destination);
    }

    private async void OpenAbout(object? sender, RoutedEventArgs args)
    {
        // If there is no view model, the window is treated as not Pro.
        var about = new AboutViewModel(ViewModel?.IsPro == true, WebsiteUri);
        var target = await new AboutDialog(about).ShowDialog<HelpTarget?>(this);
        if (target is { } destination && ViewModel is { } viewModel)
            await viewModel.NavigateToAsync(destination);
    }

    /// <summary>Opens the model's repository page in the browser.</summary>
    private async void OpenModelRepository(object? sender, RoutedEventArgs args)
    {
        // The sender must be a control bound to a ModelOption with a non-null RepositoryUri.
        // Otherwise the click does nothing.
        if (sender is Control { DataContext: ModelOption { RepositoryUri: { } uri } })
            await Launcher.LaunchUriAsync(uri);
    }
}
