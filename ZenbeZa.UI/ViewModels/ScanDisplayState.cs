using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenbeZa.UI.ViewModels;

/// <summary>
/// Represents the complete display state of a scan operation,
/// exposed to the UI through MVVM binding.
/// </summary>
public partial class ScanDisplayState : ObservableObject
{
    /// <summary>Gets the log entries displayed in the terminal window.</summary>
    public ObservableCollection<string> LogEntries { get; } = new();

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _currentFile = "-";

    [ObservableProperty]
    private int _filesScanned;

    [ObservableProperty]
    private int _threatsDetected;

    [ObservableProperty]
    private string _elapsedText = "00:00";

    [ObservableProperty]
    private string _remainingText = "--:--";

    [ObservableProperty]
    private double _percentage;

    /// <summary>
    /// Keep this starting offset equal to the one Reset assigns, so a new scan's gauge starts where
    /// a fresh one does.
    /// </summary>
    [ObservableProperty]
    private double _gaugeDashOffset = 31.42;

    [ObservableProperty]
    private bool _isIndeterminateProgress;

    /// <summary>
    /// Creates the display state with an initial status message.
    /// </summary>
    /// <param name="initialStatus">The status message to display initially.</param>
    public ScanDisplayState(string initialStatus)
    {
        StatusMessage = initialStatus;
    }

    /// <summary>
    /// Resets the display to its initial state for a new scan session.
    /// </summary>
    /// <param name="initialStatus">The status message to display initially.</param>
    public void Reset(string initialStatus)
    {
        StatusMessage = initialStatus;
        CurrentFile = "-";
        FilesScanned = 0;
        ThreatsDetected = 0;
        ElapsedText = "00:00";
        RemainingText = "--:--";
        Percentage = 0.0;

        GaugeDashOffset = 31.42;
        // Reset turns on indeterminate progress, while a freshly constructed state starts with it
        // off.
        IsIndeterminateProgress = true;
        // Clears the existing collection rather than replacing it, so bindings to the get-only
        // LogEntries keep working.
        LogEntries.Clear();
    }
}
