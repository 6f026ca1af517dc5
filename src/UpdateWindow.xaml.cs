/*
 * Shows an available update from an UpdateManifest and drives
 * UpdateService.DownloadAndLaunchInstallerAsync, with progress reported to the window. The Later,
 * Close and window-closing paths all cancel a running download through a per-attempt
 * CancellationTokenSource. The outcome is read from UpdateStarted and ExitRequested after the
 * dialog closes; for a forced manifest, closing without updating sets ExitRequested. _installing
 * blocks overlapping attempts, and _allowClose marks that closing has already been handled.
 */
using System.ComponentModel;
using System.Windows;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateManifest _manifest;
    /// <summary>
    /// Recreated for each download attempt, so a cancelled attempt does not poison a retry.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Set once cleanup for closing has run, so Window_OnClosing skips repeating it.
    /// </summary>
    private bool _allowClose;
    private bool _installing;

    /// <summary>
    /// True only after the installer was launched without an exception.
    /// </summary>
    public bool UpdateStarted { get; private set; }
    public bool ExitRequested { get; private set; }

    public UpdateWindow(UpdateService updateService, UpdateManifest manifest)
    {
        InitializeComponent();
        _updateService = updateService;
        _manifest = manifest;
        VersionText.Text = $"当前版本 {UpdateService.CurrentVersion}   →   新版本 {manifest.Version}";
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "本次更新包含稳定性与使用体验优化。"
            : manifest.ReleaseNotes;
        InstallPathText.Text = "更新完成后自动覆盖：" + UpdateService.InstallTargetPath;
        InstallPathText.ToolTip = UpdateService.InstallTargetPath;
        LaterButton.Content = manifest.Force ? "退出软件" : "暂不更新";
        ForceBadge.Visibility = manifest.Force ? Visibility.Visible : Visibility.Collapsed;
        if (manifest.Force)
        {
            UpdateButton.Content = "立即更新并继续使用";
        }
    }

    private async void UpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: a second click while an attempt runs does nothing.
        if (_installing) return;
        _installing = true;
        // Disposes the source left from a previous cancelled or failed attempt before replacing
        // it.
        _downloadCancellation?.Dispose();
        _downloadCancellation = new CancellationTokenSource();
        LaterButton.Content = _manifest.Force ? "取消并退出" : "取消下载";
        LaterButton.IsEnabled = true;
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "正在准备…";
        ProgressPanel.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // Progress<int> captures the UI context here, so the callback can touch controls. At
            // 100 the status switches from downloading to verifying and installing.
            var progress = new Progress<int>(value =>
            {
                DownloadProgress.Value = value;
                ProgressPercentText.Text = $"{value}%";
                ProgressStatusText.Text = value >= 100 ? "正在校验并安装…" : "正在安全下载更新…";
            });
            await _updateService.DownloadAndLaunchInstallerAsync(_manifest, progress, _downloadCancellation.Token);
            UpdateStarted = true;
            // Set before DialogResult, which closes a dialog shown with ShowDialog, so that
            // Window_OnClosing returns early.
            _allowClose = true;
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_downloadCancellation.IsCancellationRequested)
        {
            _installing = false;
            // Cancellation may have come from the window closing, in which case the controls no
            // longer need updating.
            if (IsVisible)
            {
                ProgressStatusText.Text = "下载已取消";
                UpdateButton.Content = "重新下载";
                UpdateButton.IsEnabled = true;
                LaterButton.Content = _manifest.Force ? "退出软件" : "暂不更新";
            }
        }
        catch (Exception exception)
        {
            ErrorText.Text = "更新失败：" + exception.Message;
            ErrorText.Visibility = Visibility.Visible;
            UpdateButton.Content = "重新下载";
            UpdateButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            LaterButton.Content = _manifest.Force ? "退出软件" : "暂不更新";
            _installing = false;
        }
    }

    /// <summary>
    /// During a non-forced download this only cancels, and the window stays open for a retry.
    /// Otherwise it closes, and in forced mode that means exiting.
    /// </summary>
    private void LaterButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_installing && !_manifest.Force) _downloadCancellation?.Cancel();
        else RequestClose();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => RequestClose();

    private void RequestClose()
    {
        _downloadCancellation?.Cancel();
        ExitRequested = _manifest.Force;
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Handles title-bar or Alt+F4 closes. The close is never cancelled; the download is stopped,
    /// and forced mode records an exit request.
    /// </summary>
    private void Window_OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        _downloadCancellation?.Cancel();
        ExitRequested = _manifest.Force;
        _allowClose = true;
    }
}
