/*
 * Code-behind for an about window bound to an AboutViewModel, which passes link, copy and license
 * button clicks to the model or to Close, and drags the window on a left-button press. While the
 * window is open, it watches the model's feedback object and scrolls the error or status area into
 * view. That handler is detached on Closed.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Selvedor.Models;
using Selvedor.ViewModels;

namespace Selvedor.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
        : this(new AboutViewModel(false, new Uri("https://www.product.example/")))
    {
    }

    public AboutDialog(AboutViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        Opened += (_, _) => CloseAboutButton.Focus();
        viewModel.Feedback.PropertyChanged += RevealFeedback;
        Closed += (_, _) => viewModel.Feedback.PropertyChanged -= RevealFeedback;
    }

    private void RevealFeedback(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is not OperationFeedback feedback)
        {
            return;
        }

        // A target is chosen only when HasError becomes true or Status becomes non-empty, so
        // clearing either one causes no scrolling.
        Control? target = args.PropertyName switch
        {
            nameof(OperationFeedback.HasError) when feedback.HasError => AboutActionError,
            nameof(OperationFeedback.Status) when feedback.Status.Length > 0 => AboutActionStatus,
            _ => null,
        };
        if (target is null || !IsVisible)
        {
            return;
        }

        // Layout is refreshed first so the target's position reflects the change before
        // BringIntoView uses it.
        UpdateLayout();
        target.BringIntoView();
    }

    private async void OpenLink(object? sender, RoutedEventArgs args)
    {
        if (sender is Button { Tag: AboutLink link } && DataContext is AboutViewModel viewModel)
        {
            await viewModel.OpenLinkAsync(link, Launcher);
        }
    }

    private async void CopyAppInfo(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not AboutViewModel viewModel)
        {
            return;
        }

        // A null Clipboard makes the delegate throw rather than return a null task.
        await viewModel.CopyDetailsAsync(text => Clipboard?.SetTextAsync(text)
            ?? throw new InvalidOperationException("The system clipboard is unavailable."));
    }

    /// <summary>
    /// The HelpTarget value becomes the dialog result, for the caller that awaits this window.
    /// </summary>
    private void OpenLicense(object? sender, RoutedEventArgs args) => Close(HelpTarget.LicenseSettings);

    private void CloseDialog(object? sender, RoutedEventArgs args) => Close();

    private void DragDialog(object? sender, PointerPressedEventArgs args)
    {
        if (args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(args);
        }
    }
}
