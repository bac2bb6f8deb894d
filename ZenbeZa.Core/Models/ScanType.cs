namespace ZenbeZa.Core.Models;

/// <summary>
/// The kind of scan, stored by name in the history.
/// </summary>
public enum ScanType
{
    Quick,
    Full,
    Custom,
    Usb,
    Downloads,
    RealTime
}
