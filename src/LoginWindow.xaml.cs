/*
 * Signs a teacher in from the account, password and server URL fields, then hands the
 * authenticated client to the main window. Input is validated locally before any request is made.
 * A successful login saves the normalized server URL and replaces this window with MainWindow.
 * API, connection and timeout failures appear as inline error text, and the login button is
 * disabled while a request is pending.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher;

public partial class LoginWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;

    public LoginWindow(SettingsService settingsService, string? initialError = null)
    {
        InitializeComponent();
        _settingsService = settingsService;
        // Settings are loaded once; this same instance is updated on login and passed on to
        // MainWindow.
        _settings = settingsService.Load();
        ServerUrlTextBox.Text = _settings.ServerUrl;
        if (!string.IsNullOrWhiteSpace(initialError))
        {
            ShowError(initialError);
        }
        AccountTextBox.Focus();
    }

    private async void LoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordInput_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Checking IsEnabled stops Enter from starting a second login while one is still pending.
        if (e.Key == Key.Enter && LoginButton.IsEnabled)
        {
            await LoginAsync();
        }
    }

    /// <summary>
    /// Exception types other than the three caught below propagate out of the async void handlers
    /// to the dispatcher's unhandled-exception handling.
    /// </summary>
    private async Task LoginAsync()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var account = AccountTextBox.Text.Trim();
        var password = PasswordInput.Password;
        var serverUrl = ServerUrlTextBox.Text.Trim();

        if (account.Length == 0 || password.Length == 0)
        {
            ShowError("请输入登录账号和密码。");
            return;
        }
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsedUrl) || parsedUrl.Scheme != Uri.UriSchemeHttps)
        {
            ShowError("服务器地址必须是有效的 HTTPS 地址。");
            return;
        }

        LoginButton.IsEnabled = false;
        LoginButton.Content = "正在登录…";
        ApiClient? apiClient = null;
        try
        {
            apiClient = new ApiClient(serverUrl);
            var loginResponse = await apiClient.LoginAsync(account, password);
            _settings.ServerUrl = serverUrl.TrimEnd('/');
            _settingsService.Save(_settings);

            var mainWindow = new MainWindow(apiClient, loginResponse.User, _settingsService, _settings);
            // Clearing the local reference stops the finally block from disposing a client that
            // MainWindow now uses; if any step before this fails, the client is disposed there.
            apiClient = null; // 所有权转交主窗口
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (HttpRequestException)
        {
            ShowError("无法连接服务器，请检查网络或服务器地址。");
        }
        catch (TaskCanceledException)
        {
            ShowError("连接服务器超时，请稍后重试。");
        }
        finally
        {
            apiClient?.Dispose();
            LoginButton.IsEnabled = true;
            LoginButton.Content = "登录";
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
