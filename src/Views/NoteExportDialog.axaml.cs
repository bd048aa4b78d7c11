/*
 * Shows a confirmation dialog for exporting one note or every listed note as Markdown, with its
 * texts filled from a NoteExportRequest. The dialog's result says what the user chose: the
 * timestamp checkbox state as a bool on Export, or null on Cancel. This lets callers tell a cancel
 * apart from an export without timestamps.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Selvedor.Models;

namespace Selvedor.Views;

public partial class NoteExportDialog : Window
{
    /// <summary>
    /// Delegates to the request constructor with a single-note request that has timestamps and
    /// includes them.
    /// </summary>
    public NoteExportDialog()
        : this(new NoteExportRequest(false, 1, string.Empty, string.Empty, true, true))
    {
    }

    public NoteExportDialog(NoteExportRequest request)
    {
        InitializeComponent();
        Title = request.ExportAll ? "Export all listed notes" : "Export note";
        HeadingText.Text = request.ExportAll ? $"Export {request.NoteCount} listed {(request.NoteCount == 1 ? "note" : "notes")}?" : "Export this note?";
        MessageText.Text = request.ExportAll
            ? "Each note shown in the list is saved as its own Markdown (.md) file in the folder you choose next. Existing files are not replaced."
            : $"\"{request.NoteTitle}\" is saved as a Markdown (.md) file at the location you choose next.";
        // The box is checked only when timestamps exist and are wanted. It is disabled otherwise,
        // so it cannot be turned on.
        IncludeTimestampsBox.IsChecked = request.HasTimestamps && request.IncludeTimestamps;
        IncludeTimestampsBox.IsEnabled = request.HasTimestamps;
        TimestampHint.Text = request.HasTimestamps
            ? "Timed lines start with the elapsed session time, such as [00:01:23]."
            : request.ExportAll ? "None of these notes have timestamps." : "This note has no timestamps.";
        ExportButton.Content = request.ExportAll ? "Choose folder…" : "Choose file…";
        Avalonia.Automation.AutomationProperties.SetName(ExportButton, request.ExportAll ? "Choose export folder" : "Choose export file");
        // Focus goes to the first control the user can act on: the checkbox if it is enabled, else
        // the export button.
        Opened += (_, _) => (request.HasTimestamps ? IncludeTimestampsBox : ExportButton).Focus();
    }

    /// <summary>
    /// IsChecked is nullable, so comparing with true turns an indeterminate state into false.
    /// </summary>
    private void Export(object? sender, RoutedEventArgs args) => Close(IncludeTimestampsBox.IsChecked == true);
    private void Cancel(object? sender, RoutedEventArgs args) => Close(null);
}
