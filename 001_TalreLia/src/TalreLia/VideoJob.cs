/*
 * Tracks the processing state of one queued video file for WPF binding. A job starts Pending;
 * Start moves it to Running with an indeterminate busy flag, and SetProgress replaces that flag
 * with a percentage. Finish, Fail or Cancel then set the final state. Every property setter raises
 * PropertyChanged through Raise, and State also raises StatusBrush so the bound colour refreshes
 * with it.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace TalreLia;

public enum JobState { Pending, Running, Done, Failed, Canceled }

/// <summary>
/// Một item trong hàng đợi. Implement INotifyPropertyChanged để WPF binding
/// (trạng thái, progress) cập nhật theo background job.
/// </summary>
public sealed class VideoJob : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; }
    public string FileName { get; }
    public string? OutputPath { get; private set; }

    private JobState _state = JobState.Pending;
    public JobState State
    {
        get => _state;
        // StatusBrush is computed from State and has no setter, so without this second
        // notification the bound colour would stay stale.
        private set { _state = value; Raise(); Raise(nameof(StatusBrush)); }
    }

    private bool _busyUnknown;
    public bool BusyUnknown { get => _busyUnknown; private set { _busyUnknown = value; Raise(); } }

    private double _progress;
    public double Progress { get => _progress; private set { _progress = value; Raise(); } }

    private string _statusText = "Chờ";
    public string StatusText { get => _statusText; private set { _statusText = value; Raise(); } }

    private string? _error;
    public string? Error { get => _error; private set { _error = value; Raise(); } }

    /// <summary>
    /// Freezing makes each brush read-only, so one static instance can be shared by every job and
    /// used from any thread.
    /// </summary>
    private static readonly WpfBrush MutedBrush = Frozen(WpfColor.FromRgb(0x8A, 0x82, 0x7A));
    private static readonly WpfBrush OkBrush    = Frozen(WpfColor.FromRgb(0x4E, 0x8B, 0x6A));
    private static readonly WpfBrush ErrBrush   = Frozen(WpfColor.FromRgb(0xD4, 0x6A, 0x5E));

    /// <summary>
    /// Only Done and Failed get their own brush; Pending, Running and Canceled all fall through to
    /// the muted one.
    /// </summary>
    public WpfBrush StatusBrush => State switch
    {
        JobState.Done   => OkBrush,
        JobState.Failed => ErrBrush,
        _               => MutedBrush,
    };

    public VideoJob(string path)
    {
        FullPath = path;
        FileName = Path.GetFileName(path);
    }

    public void Start()
    {
        State = JobState.Running;
        Progress = 0;
        StatusText = "Đang xử lý…";
        Error = null;
        BusyUnknown = true;
    }

    public void SetProgress(double p)
    {
        BusyUnknown = false;
        // p is a fraction, so 0.42 becomes Progress 42 and StatusText "42%"; values outside 0..1
        // pass through unclamped.
        Progress = p * 100;
        StatusText = $"{p * 100:0}%";
    }

    public void Finish(string output)
    {
        BusyUnknown = false;
        OutputPath = output;
        State = JobState.Done;
        Progress = 100;
        StatusText = "Xong";
    }

    public void Fail(string message)
    {
        BusyUnknown = false;
        State = JobState.Failed;
        Progress = 0;
        StatusText = "Lỗi";
        Error = message;
    }

    public void Cancel()
    {
        BusyUnknown = false;
        State = JobState.Canceled;
        Progress = 0;
        StatusText = "Đã huỷ";
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter can call Raise() with
    /// no argument.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static WpfBrush Frozen(WpfColor c)
    {
        var b = new WpfSolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
