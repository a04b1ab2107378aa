namespace QUANOVIO.FileScan.Models;

/// <summary>State of one scanned file in the open or split run; None until a run touches it.</summary>
public enum ScanStatus
{
    None,
    Waiting,
    Running,
    Done,
    Error,
    Skipped
}
