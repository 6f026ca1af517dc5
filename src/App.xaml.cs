/*
 * Starts the teacher client. When launched with update-mode arguments, it only applies the update
 * package and exits. Otherwise it installs an application-wide error dialog and asks the server
 * for an update manifest; if one arrives, a modal update window decides whether the app shuts down
 * or continues to the login window. ShutdownMode stays OnExplicitShutdown while the update steps
 * run, so closing the modal dialog cannot end the process early.
 */
using System.Windows;
using System.Windows.Threading;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher;

public partial class App : Application
{
    private readonly SettingsService _settingsService = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 自动更新模式：应用更新包后重启程序。
        if (UpdateBootstrap.IsUpdateMode(e.Args))
        {
            // With explicit shutdown, nothing ends the process until the finally block calls
            // Shutdown, even if applying the update throws.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await UpdateBootstrap.ApplyAndRestartAsync(e.Args);
            }
            finally
            {
                Shutdown();
            }
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                $"程序遇到异常：{args.Exception.Message}",
                "智慧课堂教师端",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the dialog instead of
            // terminating.
            args.Handled = true;
        };

        // 启动前检查版本：要求必须更新则阻断在「正在更新」页，
        // 否则直接进入未登录的登录页（更新页未交互时静默让开）
        var settings = _settingsService.Load();
        var updater = new UpdateService($"{settings.ServerUrl.TrimEnd('/')}/api/v1");
        try
        {
            var manifest = await updater.CheckAsync();
            if (manifest != null)
            {
                // Without this, closing the update dialog, the only window, would shut the app
                // down before the login window could open.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var updateWindow = new UpdateWindow(updater, manifest);
                MainWindow = updateWindow;
                updateWindow.ShowDialog();

                // UpdateStarted = 用户发起了更新/重试 → 阻断等待更新进程，
                // 绝不能让未登录登录页先弹出来被 ShowDialog 当成主窗口
                if (updateWindow.UpdateStarted)
                {
                    Shutdown();
                    return;
                }

                // 用户主动退出程序
                if (updateWindow.ExitRequested)
                {
                    Shutdown();
                    return;
                }
                // 否则（用户关闭窗口 / 弹窗出错静默让开）→ 进入登录页
            }
        }
        catch
        {
            // 检查更新/弹窗异常不阻断启动
        }

        var login = new LoginWindow(_settingsService);
        MainWindow = login;
        // From here, closing the last open window ends the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        login.Show();
    }
}
