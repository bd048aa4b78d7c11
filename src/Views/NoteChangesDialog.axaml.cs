/*
 * Shows a message naming the note and closes with the NoteEditDecision stored in the clicked
 * button's Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Selvedor.Models;

namespace Selvedor.Views;

/// <summary>Modal prompt for saving or discarding unsaved Notes editor changes before moving on.</summary>
public partial class NoteChangesDialog : Window
{
    public NoteChangesDialog()
        : this("")
    {
    }

    public NoteChangesDialog(string title)
    {
        InitializeComponent();
        MessageText.Text =
            $"\"{title}\" has unsaved title or text changes. Save them before leaving, discard them, or cancel to keep editing.";
        // Focus starts on Cancel once the window opens, so keyboard confirmation keeps editing.
        Opened += (_, _) => CancelButton.Focus();
    }

    private void Choose(object? sender, RoutedEventArgs args)
    {
        // A click from any sender without a NoteEditDecision Tag leaves the dialog open.
        if (sender is Button { Tag: NoteEditDecision decision })
        {
            Close(decision);
        }
    }
}
