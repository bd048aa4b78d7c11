/*
 * Shows help for a HelpViewModel, scrolls back to the top whenever the selected topic changes, and
 * sends Ctrl+F to the search box. A button whose Tag holds a HelpTarget closes the window with
 * that target as its result, while plain closing returns no result. The topic subscription is
 * removed on close, so the view model stops holding the window.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Selvedor.Models;
using Selvedor.ViewModels;

namespace Selvedor.Views;

public partial class HelpDialog : Window
{
    public HelpDialog()
        : this(new HelpViewModel(null))
    {
    }

    public HelpDialog(HelpViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        Opened += (_, _) => HelpSearchBox.Focus();
        viewModel.PropertyChanged += TopicChanged;
        Closed += (_, _) => viewModel.PropertyChanged -= TopicChanged;
        // Tunnel routing lets the window see the key before the focused child control can handle
        // it.
        AddHandler(KeyDownEvent, FocusSearch, RoutingStrategies.Tunnel);
    }

    private void TopicChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(HelpViewModel.SelectedTopic))
            HelpTopicScroller.Offset = default;
    }

    private void FocusSearch(object? sender, KeyEventArgs args)
    {
        // Modifiers must match exactly, so Ctrl+Shift+F is not caught.
        if (args.Key != Key.F || args.KeyModifiers != KeyModifiers.Control)
            return;

        HelpSearchBox.Focus();
        HelpSearchBox.SelectAll();
        args.Handled = true;
    }

    private void OpenDestination(object? sender, RoutedEventArgs args)
    {
        if (sender is Button { Tag: HelpTarget destination })
            Close(destination);
    }

    private void CloseDialog(object? sender, RoutedEventArgs args) => Close();

    private void DragDialog(object? sender, PointerPressedEventArgs args)
    {
        // Only a left-button press starts moving the window.
        if (args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(args);
    }
}
