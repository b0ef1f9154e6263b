/*
 * Drives the main window of a batch face-blur video tool. The user adds videos by dialog or drag
 * and drop into an observable job list, picks effect options, renders a one-image preview, and
 * runs the pending jobs one at a time into a fixed folder on the desktop. Files with recognised
 * extensions are added directly, while other files that pass a size check are probed and kept only
 * when the probe says they are moving video. ReadOptions snapshots the controls into one
 * BlurOptions used by both preview and processing. The _running flag, set through SetRunning,
 * blocks clearing, dropping, a second start and a plain close, and _cts lets Cancel and window
 * closing stop the current run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TalreLia.Core;

namespace TalreLia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound to JobList in the constructor, so adding or removing jobs updates the list and,
    /// through CollectionChanged, the empty-list hint.
    /// </summary>
    private readonly ObservableCollection<VideoJob> _jobs = new();
    private readonly string _outDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SELVEZO_FaceBlur");
    /// <summary>
    /// Exists only while Start_Click is running a batch; it is created there and disposed and
    /// nulled in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Set when the user confirms closing during a run, so that Start_Click closes the window once
    /// the loop ends instead of showing a summary.
    /// </summary>
    private bool _closeAfterStop;
    /// <summary>
    /// Non-null when the tools could not be resolved at load; it then replaces the idle status text
    /// and turns off probing of unknown formats.
    /// </summary>
    private string? _toolsError;
    private Color _solidColor = Color.FromRgb(58, 54, 51);

    public MainWindow()
    {
        InitializeComponent();
        JobList.ItemsSource = _jobs;
        _jobs.CollectionChanged += (_, _) => UpdateEmptyState();
        UpdateEmptyState();
        // Shows or hides the colour swatches so they match whichever effect radio button the XAML
        // starts checked.
        UpdateEffectExtras();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The return value is discarded here; the call only checks that the tools resolve, and
            // its failure disables Start and Preview for the whole session.
            ToolPaths.Resolve(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            _toolsError = UserText(ex);
            StatusLine.Text = _toolsError;
            StatusLine.Foreground = (Brush)FindResource("Accent");
            StartBtn.IsEnabled = false;
            PreviewBtn.IsEnabled = false;
            AppLog.Write($"Tools missing: {ex.Message}");
        }

        // Leftover partial outputs are removed only when App.IsFirstInstance is true.
        if (App.IsFirstInstance) DeleteStaleParts();
    }

    private void DeleteStaleParts()
    {
        try
        {
            if (!Directory.Exists(_outDir)) return;
            // Each delete is wrapped on its own, so one locked or vanished file does not stop the
            // rest from being removed.
            foreach (var path in Directory.EnumerateFiles(_outDir, "*_faceblur_*.mp4.part"))
                try { File.Delete(path); } catch { }
        }
        catch (Exception ex) { AppLog.Write($"Clean .part: {ex.Message}"); }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With no run in progress, closing is never blocked.
        if (!_running) return;

        e.Cancel = true;
        // A stop has already been requested; the window stays open until Start_Click sees the loop
        // end and calls Close.
        if (_closeAfterStop) return;
        if (!Confirm("Đang xử lý video. Dừng và thoát?", "Dừng và thoát", "Tiếp tục xử lý")) return;
        // Confirm is modal, so the batch may have finished while the question was shown; in that
        // case the close simply goes ahead.
        if (!_running)
        {
            e.Cancel = false;
            return;
        }

        _closeAfterStop = true;
        // Cancelling the token ends the batch loop in Start_Click, which then closes the window
        // because _closeAfterStop is set.
        _cts?.Cancel();
        CancelBtn.IsEnabled = false;
        StatusLine.Text = "Đang dừng…";
    }

    // --- Chọn / kéo thả video -------------------------------------------

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Filter = SupportedFormats.DialogFilter, Title = "Chọn video" };
        if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is refused during a run so the list does not change under the jobs being
        // processed.
        if (_running) return;
        _jobs.Clear();
        ShowIdleStatus();
        PreviewImage.Source = null;
        PreviewHint.Visibility = Visibility.Visible;
        FaceBadge.Visibility = Visibility.Collapsed;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops while idle; everything else is shown as not
        // droppable.
        e.Effects = !_running && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_running) return;
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] dropped) return;

        var paths = new List<string>();
        foreach (var p in dropped)
        {
            // A dropped folder adds only the files directly inside it; an unreadable folder is
            // skipped and contributes nothing.
            if (Directory.Exists(p))
            {
                try { paths.AddRange(Directory.EnumerateFiles(p)); }
                catch { }
            }
            else
            {
                paths.Add(p);
            }
        }
        AddFiles(paths);
    }

    /// <summary>
    /// Sorts paths into added, probed and skipped, then reports counts. Missing or unreadable files
    /// get size -1 and are skipped. Paths already in the list are neither added nor counted as
    /// skipped. For example, dropping a.mp4 (supported), b.xyz (probed and found to be video) and
    /// notes.txt (rejected) gives "added 2 · skipped 1".
    /// </summary>
    private async void AddFiles(IEnumerable<string> paths)
    {
        int added = 0, skipped = 0;
        var probe = new List<string>();

        foreach (var p in paths)
        {
            long size;
            try { size = File.Exists(p) ? new FileInfo(p).Length : -1L; }
            catch { size = -1L; }
            if (size < 0L)
            {
                skipped++;
                continue;
            }

            if (SupportedFormats.IsSupported(p))
            {
                // AddJob returns false for a path already present, so duplicates leave the added
                // count unchanged.
                if (AddJob(p)) added++;
            }
            else if (SupportedFormats.ShouldProbe(p, size))
            {
                probe.Add(p);
            }
            else
            {
                skipped++;
            }
        }

        // Định dạng lạ: dò xem file có thật sự là video không.
        if (probe.Count > 0 && _toolsError == null)
        {
            StatusLine.Foreground = (Brush)FindResource("Muted");
            StatusLine.Text = $"Đang nhận diện {probe.Count} file…";

            try
            {
                // Resolved again here because Window_Loaded kept no copy of the result.
                var tools = ToolPaths.Resolve(AppContext.BaseDirectory);
                foreach (var p in probe)
                {
                    bool ok;
                    try
                    {
                        var info = await MediaProbe.ProbeAsync(tools.Ffprobe, p, CancellationToken.None);
                        ok = SupportedFormats.IsMovingVideo(info);
                    }
                    catch { ok = false; }

                    // A probed file that fails or is not moving video counts as skipped; one that
                    // probes fine but is already listed counts as neither.
                    if (ok && AddJob(p)) added++;
                    else if (!ok) skipped++;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"Probe: {ex.Message}");
                // A failure outside the per-file catch, such as tool resolution, marks every probe
                // candidate as skipped, including any that were already added in this pass.
                skipped += probe.Count;
            }
        }
        else
        {
            skipped += probe.Count;
        }

        // Selects the first job so Preview has a default when nothing was selected before.
        if (JobList.SelectedItem == null && _jobs.Count > 0) JobList.SelectedIndex = 0;

        if (_toolsError != null) ShowIdleStatus();
        else
        {
            StatusLine.Foreground = (Brush)FindResource("Muted");
            StatusLine.Text = skipped > 0
                ? $"Đã thêm {added} video · bỏ qua {skipped} file không hỗ trợ"
                : $"{_jobs.Count} video";
        }
    }

    private bool AddJob(string path)
    {
        // Duplicates are found by full path without regard to letter case.
        if (_jobs.Any(j => string.Equals(j.FullPath, path, StringComparison.OrdinalIgnoreCase))) return false;
        _jobs.Add(new VideoJob(path));
        return true;
    }

    private void ShowIdleStatus()
    {
        StatusLine.Foreground = (Brush)FindResource(_toolsError != null ? "Accent" : "Muted");
        StatusLine.Text = _toolsError ?? @"Desktop\SELVEZO_FaceBlur";
    }

    private void UpdateEmptyState()
    {
        DropHint.Visibility = _jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Tuỳ chọn --------------------------------------------------------

    private void Effect_Checked(object sender, RoutedEventArgs e) => UpdateEffectExtras();

    private void UpdateEffectExtras()
    {
        // Guards against calls made before these named controls exist, such as a Checked event
        // raised while the XAML is still loading.
        if (SwatchRow == null || EffSolid == null)
            return;
        SwatchRow.Visibility = EffSolid.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Swatch_Checked(object sender, RoutedEventArgs e)
    {
        // Takes the colour from the swatch's own background, so the swatch shown is the colour
        // used; a non-solid background leaves the previous colour in place.
        if (sender is System.Windows.Controls.RadioButton rb && rb.Background is SolidColorBrush b)
            _solidColor = b.Color;
    }

    private void Defaults_Click(object sender, RoutedEventArgs e)
    {
        // Resets only the three sliders; effect, strength, quality and colour stay as they are.
        SensSlider.Value = 6;
        ExpandSlider.Value = 30;
        HoldSlider.Value = 30;
    }

    /// <summary>
    /// When no radio button in a group is checked, the result falls back to Blur, Medium strength
    /// and Medium quality. ExpandRatio turns the percent slider into a fraction, so 30 becomes
    /// 0.30f.
    /// </summary>
    private BlurOptions ReadOptions() => new()
    {
        Effect = EffPixel.IsChecked == true ? EffectType.Pixelate
               : EffSolid.IsChecked == true ? EffectType.Solid
               : EffEye.IsChecked == true ? EffectType.EyeBar
               : EffEllipse.IsChecked == true ? EffectType.SoftEllipse
               : EffectType.Blur,
        Strength = StrLight.IsChecked == true ? Strength.Light
                 : StrStrong.IsChecked == true ? Strength.Strong : Strength.Medium,
        Quality = QLow.IsChecked == true ? Quality.Low
                : QHigh.IsChecked == true ? Quality.High : Quality.Medium,
        Sensitivity = (int)Math.Round(SensSlider.Value),
        ExpandRatio = (float)(ExpandSlider.Value / 100.0),
        HoldFrames = (int)Math.Round(HoldSlider.Value),
        SolidR = _solidColor.R,
        SolidG = _solidColor.G,
        SolidB = _solidColor.B
    };

    // --- Xem trước -------------------------------------------------------

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the first job when nothing is selected, so Preview works right after
        // adding files.
        if (JobList.SelectedItem is not VideoJob job)
            job = _jobs.FirstOrDefault();
        if (job == null)
        {
            StatusLine.Text = "Thêm video để xem trước";
            return;
        }

        PreviewBtn.IsEnabled = false;
        try
        {
            var tools = ToolPaths.Resolve(AppContext.BaseDirectory);
            var opt = ReadOptions();
            // Rendering runs on a worker thread so the window stays responsive.
            var preview = await Task.Run(() => new VideoProcessor(tools).RenderPreviewAsync(job.FullPath, opt, CancellationToken.None));

            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new MemoryStream(preview.Png))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the MemoryStream be
                // disposed right after.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the bitmap read-only and usable from any thread.
            bmp.Freeze();
            PreviewImage.Source = bmp;
            PreviewHint.Visibility = Visibility.Collapsed;
            FaceBadgeText.Text = preview.FaceCount > 0 ? $"{preview.FaceCount} khuôn mặt" : "Không thấy khuôn mặt";
            FaceBadge.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            StatusLine.Text = UserText(ex);
            AppLog.Write($"Preview: {ex}");
        }
        finally
        {
            // A batch may have started while the preview was rendering, so the button comes back
            // only when no run is active.
            PreviewBtn.IsEnabled = !_running;
        }
    }

    // --- Chạy -------------------------------------------------------------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;

        // Jobs already Done are skipped, so pressing Start again retries only failed, cancelled or
        // new videos.
        var pending = _jobs.Where(j => j.State != JobState.Done).ToList();
        if (pending.Count == 0)
        {
            StatusLine.Text = _jobs.Count == 0 ? "Thêm video để bắt đầu" : "Tất cả video đã xong";
            return;
        }

        ToolPaths tools;
        try { tools = ToolPaths.Resolve(AppContext.BaseDirectory); }
        catch (Exception ex)
        {
            StatusLine.Text = UserText(ex);
            return;
        }

        var opt = ReadOptions();
        try { Directory.CreateDirectory(_outDir); }
        catch (Exception ex)
        {
            AppLog.Write($"Output dir: {ex}");
            StatusLine.Text = "Không tạo được thư mục SELVEZO_FaceBlur trên Desktop.";
            return;
        }

        // Locks the settings and buttons before any job starts, so the options read above match
        // what every job in this batch uses.
        SetRunning(true);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        int ok = 0, failed = 0;
        bool canceled = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var job = pending[i];
                // Checked before each job so a cancel made between jobs stops the batch without
                // starting the next video.
                if (token.IsCancellationRequested)
                {
                    canceled = true;
                    break;
                }

                job.Start();
                StatusLine.Foreground = (Brush)FindResource("Muted");
                StatusLine.Text = $"Đang xử lý {i + 1}/{pending.Count}: {job.FileName}";

                // The Progress is created on the UI thread, so its callbacks run there and can
                // update the job safely.
                var progress = new Progress<double>(p => job.SetProgress(p));
                try
                {
                    var output = await Task.Run(
                        () => new VideoProcessor(tools).ProcessAsync(job.FullPath, _outDir, opt, progress, token), token);
                    job.Finish(output);
                    ok++;
                }
                catch (OperationCanceledException)
                {
                    job.Cancel();
                    canceled = true;
                    // A cancel stops the whole batch; a failure in one job is recorded and the
                    // loop moves on to the next.
                    break;
                }
                catch (Exception ex)
                {
                    job.Fail(UserText(ex));
                    failed++;
                    AppLog.Write($"{job.FullPath}: {ex}");
                }
            }
        }
        finally
        {
            // Runs even if the loop throws, so the controls are always unlocked and _cts never
            // points at a disposed source.
            SetRunning(false);
            _cts.Dispose();
            _cts = null;
        }

        if (_closeAfterStop)
        {
            // _running is already false here, so Window_Closing lets this close through.
            Close();
            return;
        }

        var elapsed = sw.Elapsed;
        // Picks the shortest readable form: 1 h 5 min 3 s shows as "1:05:03", 2 min 7 s as "2:07",
        // and 42.4 s as "42s".
        var time = elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours}:{elapsed:mm\\:ss}"
                 : elapsed.TotalMinutes >= 1 ? $"{elapsed:m\\:ss}"
                 : $"{elapsed.TotalSeconds:0}s";
        var failPart = failed > 0 ? $" · lỗi {failed}" : "";
        StatusLine.Text = canceled
            ? (ok > 0 ? $"Đã huỷ · xong {ok} video{failPart}" : "Đã huỷ" + failPart)
            : (failed > 0
                ? $"Xong {ok}{failPart} · {time}"
                : $"Xong {ok} video · {time} · Desktop\\SELVEZO_FaceBlur");

        // The output folder opens only after a batch that completed with at least one success.
        if (ok > 0 && !canceled) OpenFolder(_outDir);
    }

    private bool Confirm(string message, string yes, string no)
    {
        // Stays false unless the yes button is clicked, so closing with the title bar or Esc
        // counts as declining.
        var result = false;
        var dlg = new Window
        {
            Title = "SELVEZO Face Blur",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("MainFont"),
            FontSize = 15,
            Background = (System.Windows.Media.Brush)FindResource("Bg")
        };

        var yesBtn = new System.Windows.Controls.Button
        {
            Content = yes,
            Style = (Style)FindResource("Secondary"),
            Margin = new Thickness(0, 0, 8, 0),
            MinWidth = 120
        };
        var noBtn = new System.Windows.Controls.Button
        {
            Content = no,
            Style = (Style)FindResource("Secondary"),
            MinWidth = 120,
            IsDefault = true,
            IsCancel = true
        };
        yesBtn.Click += (_, _) => { result = true; dlg.Close(); };
        noBtn.Click += (_, _) => dlg.Close();

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttons.Children.Add(yesBtn);
        buttons.Children.Add(noBtn);

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = message,
            Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
            Margin = new Thickness(0, 0, 0, 18)
        });
        panel.Children.Add(buttons);

        dlg.Content = panel;
        dlg.ShowDialog();
        return result;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only requests the stop; the run ends when processing observes the token, and the button
        // stays off so repeated clicks do nothing more.
        _cts?.Cancel();
        CancelBtn.IsEnabled = false;
        StatusLine.Text = "Đang dừng…";
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so Explorer has something to open before any video has been
        // processed; a failure is ignored and opening is still tried.
        try { Directory.CreateDirectory(_outDir); }
        catch { }
        OpenFolder(_outDir);
    }

    /// <summary>Chỉ trả lời cho lỗi ta tự ném từ Core.</summary>
    private static string UserText(Exception ex)
        => ex.TargetSite?.DeclaringType?.Assembly == typeof(VideoProcessor).Assembly
            ? ex.Message
            : "Không xử lý được video này.";

    /// <summary>
    /// Quotes the path so a folder name with spaces reaches Explorer as a single argument; a
    /// failure to start Explorer is only logged.
    /// </summary>
    private static void OpenFolder(string dir)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Write($"Open folder: {ex.Message}"); }
    }

    /// <summary>
    /// One switch for all run-dependent controls: while running only Cancel is enabled, and when
    /// idle Cancel is disabled.
    /// </summary>
    private void SetRunning(bool running)
    {
        _running = running;
        SettingsPanel.IsEnabled = !running;
        AddBtn.IsEnabled = !running;
        ClearBtn.IsEnabled = !running;
        StartBtn.IsEnabled = !running;
        PreviewBtn.IsEnabled = !running;
        CancelBtn.IsEnabled = running;
    }
}
