/*
 * Keeps a status string and an error string, both empty at first. Each setter forwards the new
 * value to the callback given at construction, but only when SetProperty reports a change, so
 * assigning an equal value calls nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selvedor.ViewModels;

/// <summary>
/// A status/error pair that reports every change to the supplied callbacks.
/// </summary>
public sealed class OperationFeedback : ViewModelBase
{
    private readonly Action<string> _statusChanged;
    private readonly Action<string> _errorChanged;
    private string _status;
    private string _error;

    public OperationFeedback(Action<string> statusChanged, Action<string> errorChanged)
    {
        _statusChanged = statusChanged;
        _errorChanged = errorChanged;
        _status = string.Empty;
        _error = string.Empty;
    }

    public string Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value)) _statusChanged(value);
        }
    }

    public string Error
    {
        get => _error;
        set
        {
            // A real change also raises a notification for HasError, because HasError is derived
            // from Error.
            if (!SetProperty(ref _error, value)) return;
            OnPropertyChanged(nameof(HasError));
            _errorChanged(value);
        }
    }

    /// <summary>
    /// A whitespace-only error still reaches the callback but gives false here.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
}
