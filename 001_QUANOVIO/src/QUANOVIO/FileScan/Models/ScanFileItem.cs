/*
 * One row of the file scan list, bound to a WPF view: path, size text, version, file kind and scan
 * status, plus display text and hex colours derived from the kind and status enums. Only
 * IsSelected, Status and StatusMessage raise PropertyChanged, so the view sees changes to them
 * while a scan runs; changes to the other settable properties after binding are not pushed to the
 * view. The file's last-write time is read from disk lazily, once, on the first read of
 * ModifiedText.
 */
using System;
using System.ComponentModel;
using System.IO;
using QUANOVIO;
using QUANOVIO.Shared;

namespace QUANOVIO.FileScan.Models;

/// <summary>스캔 목록 한 항목 (UI 바인딩).</summary>
public class ScanFileItem : INotifyPropertyChanged
{
    public string FilePath { get; set; }
    public string FileName => Path.GetFileName(FilePath);
    public string SubFolder { get; set; } = "";
    public string FileSizeText { get; set; }
    public string Version { get; set; } = "-";

    private RvtInfo.Kind _kind;
    /// <summary>
    /// The setter raises no notification, so a bound KindText or KindColor will not refresh if Kind
    /// changes after the row is shown.
    /// </summary>
    public RvtInfo.Kind Kind { get => _kind; set => _kind = value; }
    /// <summary>
    /// Any kind not listed gives an empty string.
    /// </summary>
    public string KindText => _kind switch { RvtInfo.Kind.Central => Lang.T(LangKey.F_KindCentral, LangKey.F_KindCentral_EN), RvtInfo.Kind.Local => Lang.T(LangKey.F_KindLocal, LangKey.F_KindLocal_EN), RvtInfo.Kind.Standalone => Lang.T(LangKey.F_KindStandalone, LangKey.F_KindStandalone_EN), _ => "" };
    /// <summary>
    /// Only Central gets the darker green; Local, Standalone and any other kind share the lighter
    /// one.
    /// </summary>
    public string KindColor => _kind switch
    {
        RvtInfo.Kind.Central => "#43A047",
        _ => "#2ECC71"
    };
    /// <summary>
    /// Null means the date has not been read yet; once set it is cached, so later changes to the
    /// file are not reflected.
    /// </summary>
    private string? _modified;
    public string ModifiedText
    {
        get
        {
            if (_modified == null)
            {
                // A missing file, or any exception while reading it, yields "-" instead of an
                // exception escaping into the binding.
                try
                {
                    _modified = File.Exists(FilePath)
                        ? File.GetLastWriteTime(FilePath).ToString("yyyy-MM-dd HH:mm")
                        : "-";
                }
                catch
                {
                    _modified = "-";
                }
            }
            return _modified;
        }
    }

    /// <summary>
    /// New rows start selected.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    private ScanStatus _status;
    public ScanStatus Status
    {
        get => _status;
        // StatusText and StatusColor are computed from _status and have no setters, so their
        // change notifications must be raised here.
        set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusColor)); }
    }

    private string _statusMessage = "-";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
    }

    public string StatusText => _status switch
    {
        ScanStatus.Waiting => Lang.T(LangKey.F_StWait, LangKey.F_StWait_EN),
        ScanStatus.Running => Lang.T(LangKey.F_StRun, LangKey.F_StRun_EN),
        ScanStatus.Done => Lang.T(LangKey.F_StDone, LangKey.F_StDone_EN),
        ScanStatus.Error => Lang.T(LangKey.F_StErr, LangKey.F_StErr_EN),
        ScanStatus.Skipped => Lang.T(LangKey.F_StSkip, LangKey.F_StSkip_EN),
        _ => ""
    };
    /// <summary>
    /// Waiting and any unlisted status fall back to grey.
    /// </summary>
    public string StatusColor => _status switch
    {
        ScanStatus.Running => "#E53935",
        ScanStatus.Done => "#2E7D32",
        ScanStatus.Error => "#C62828",
        ScanStatus.Skipped => "#FB8C00",
        _ => "#808080"
    };

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, otherwise in MB with one decimal: 524288 gives
    /// "512 KB", 3145728 gives "3.0 MB", 500 gives "0 KB".
    /// </summary>
    public static string SizeText(long len) =>
        len < 1048576 ? $"{len / 1024.0:F0} KB" : $"{len / 1048576.0:F1} MB";

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
