using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SmartClassroom.Teacher.Models;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher;

public partial class MainWindow : Window
{
    private readonly ApiClient _apiClient;
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    private ObservableCollection<StudentDto> _students = [];
    private ObservableCollection<ScheduleEntryDto> _schedule = [];
    private ObservableCollection<AnnouncementDto> _announcements = [];
    private ClassroomDto? _classroom;
    private RealtimeClient? _realtime;
    private bool _returningToLogin;

    public MainWindow(ApiClient apiClient, UserDto user, SettingsService settingsService, AppSettings settings)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _settingsService = settingsService;
        _settings = settings;
        TeacherNameText.Text = "当前教师：" + user.Name;
        OfficeLabelTextBox.Text = settings.OfficeLabel;
        // Raised off the UI thread, after a request.
        _apiClient.AuthenticationExpired += (_, _) =>
            Dispatcher.BeginInvoke(() => ReturnToLogin("登录状态已失效，请重新登录。"));
    }

    private async void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            ClassroomListBox.ItemsSource = (await _apiClient.GetClassroomsAsync()).Data;
            return "请选择班级。";
        });
    }

    private async void ClassroomListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ClassroomListBox.SelectedItem is not ClassroomDto classroom)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var detail = await _apiClient.GetClassroomAsync(classroom.Id);
            _classroom = detail.Classroom;
            StudentListView.ItemsSource = _students = new(detail.Students);
            ScheduleListView.ItemsSource = _schedule = new(detail.Schedule);
            AnnouncementListView.ItemsSource = _announcements = new(detail.Announcements);
            ScoreReasonComboBox.ItemsSource = detail.ScoreReasons;
            // One realtime connection, for the open classroom only.
            _realtime?.Dispose();
            _realtime = new RealtimeClient();
            _realtime.AnnouncementUpdated += (_, update) => Dispatcher.BeginInvoke(() =>
            {
                if (_announcements.FirstOrDefault(a => a.Id == update.Id) is { } row)
                {
                    row.Status = update.Status;
                    row.AcknowledgedAt = update.AcknowledgedAt;
                }
            });
            if (detail.Realtime != null)
            {
                await _realtime.ConnectAsync(detail.Realtime);
            }
            return "已打开班级：" + detail.Classroom.Name;
        });
    }

    private void StudentListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ScoreReasonComboBox.SelectedItem = null;
        ScoreTextBox.Text = (StudentListView.SelectedItem as StudentDto)?.Score.ToString() ?? string.Empty;
    }

    private void ScoreReasonComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (StudentListView.SelectedItem is StudentDto student && ScoreReasonComboBox.SelectedItem is ScoreReasonDto reason)
        {
            ScoreTextBox.Text = (student.Score + reason.DefaultDelta).ToString();
        }
    }

    private async void SaveScoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (StudentListView.SelectedItem is not StudentDto student)
        {
            StatusText.Text = "请先选择学生。";
            return;
        }
        if (!int.TryParse(ScoreTextBox.Text.Trim(), out var score))
        {
            StatusText.Text = "积分必须是整数。";
            return;
        }

        await RunAsync(async () =>
        {
            var response = await _apiClient.SetStudentScoreAsync(student.Id, score);
            if (response.Student is { } updated && _students.IndexOf(student) is var index and >= 0)
            {
                _students[index] = updated;
            }
            return response.Message;
        });
    }

    private async void SaveScheduleButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_classroom is not { } classroom)
        {
            StatusText.Text = "请先选择班级。";
            return;
        }
        var subject = SubjectTextBox.Text.Trim();
        if (!int.TryParse(WeekdayTextBox.Text.Trim(), out var weekday) || !int.TryParse(PeriodTextBox.Text.Trim(), out var period))
        {
            StatusText.Text = "星期和节次必须是整数。";
            return;
        }

        await RunAsync(async () =>
        {
            var response = await _apiClient.UpdateScheduleAsync(classroom.Id, weekday, period, subject);
            var entry = response.Entry;
            var existing = _schedule.FirstOrDefault(item => item.Weekday == entry.Weekday && item.Period == entry.Period);
            if (existing != null)
            {
                _schedule[_schedule.IndexOf(existing)] = entry;
            }
            else
            {
                _schedule.Add(entry);
            }
            return response.Message;
        });
    }

    private async void CallButton_OnClick(object sender, RoutedEventArgs e)
    {
        var officeLabel = OfficeLabelTextBox.Text.Trim();
        if (_classroom is not { } classroom || StudentListView.SelectedItem is not StudentDto student)
        {
            StatusText.Text = "请先选择班级和学生。";
            return;
        }
        if (ReadOptions(null) is not { } options)
        {
            return;
        }

        _settings.OfficeLabel = officeLabel;
        _settingsService.Save(_settings);
        await RunAsync(async () =>
        {
            var response = await _apiClient.SendCallAsync(classroom.Id, student.Id, officeLabel, options);
            _announcements.Insert(0, response.Announcement);
            return response.Message;
        });
    }

    private async void BroadcastButton_OnClick(object sender, RoutedEventArgs e)
    {
        var content = ContentTextBox.Text.Trim();
        if (_classroom is not { } classroom)
        {
            StatusText.Text = "请先选择班级。";
            return;
        }
        if (content.Length == 0)
        {
            StatusText.Text = "请输入广播内容。";
            return;
        }
        if (ReadOptions(AttachmentTextBox.Text.Trim()) is not { } options)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await _apiClient.SendBroadcastAsync(classroom.Id, content, options);
            _announcements.Insert(0, response.Announcement);
            return response.Message;
        });
    }

    private void ChooseAttachmentButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "选择附件" };
        if (dialog.ShowDialog(this) == true)
        {
            AttachmentTextBox.Text = dialog.FileName;
        }
    }

    private async void DeleteAnnouncementButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (AnnouncementListView.SelectedItem is not AnnouncementDto announcement)
        {
            StatusText.Text = "请先选择要删除的消息。";
            return;
        }

        await RunAsync(async () =>
        {
            var response = await _apiClient.DeleteAnnouncementAsync(announcement.Id);
            _announcements.Remove(announcement);
            return response.Message;
        });
    }

    private async void ClearAnnouncementsButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_classroom is not { } classroom)
        {
            StatusText.Text = "请先选择班级。";
            return;
        }

        await RunAsync(async () =>
        {
            var response = await _apiClient.ClearAnnouncementsAsync(classroom.Id);
            _announcements.Clear();
            return response.Message;
        });
    }

    private async void LogoutButton_OnClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            await _apiClient.LogoutAsync();
            ReturnToLogin(null);
            return "已退出登录。";
        });
    }

    private void Window_OnClosed(object? sender, EventArgs e)
    {
        _realtime?.Dispose();
        _apiClient.Dispose();
    }

    private AnnouncementOptions? ReadOptions(string? attachmentPath)
    {
        if (!int.TryParse(DurationTextBox.Text.Trim(), out var duration) || !int.TryParse(RepeatCountTextBox.Text.Trim(), out var repeatCount))
        {
            StatusText.Text = "显示秒数和重复次数必须是整数。";
            return null;
        }
        DateTimeOffset? scheduledAt = null;
        if (!string.IsNullOrWhiteSpace(ScheduledAtTextBox.Text))
        {
            if (!DateTimeOffset.TryParse(ScheduledAtTextBox.Text.Trim(), out var parsed))
            {
                StatusText.Text = "发送时间格式有误，例如 2026-09-01 08:00。";
                return null;
            }
            scheduledAt = parsed;
        }

        return new AnnouncementOptions
        {
            DisplayMode = (string)((ComboBoxItem)DisplayModeComboBox.SelectedItem).Tag,
            DurationSeconds = duration,
            RepeatCount = repeatCount,
            VoiceEnabled = VoiceCheckBox.IsChecked == true,
            RequiresFeedback = FeedbackCheckBox.IsChecked == true,
            ScheduledAt = scheduledAt,
            AttachmentPath = attachmentPath
        };
    }

    private async Task RunAsync(Func<Task<string>> call)
    {
        try
        {
            StatusText.Text = await call();
        }
        catch (ApiException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "无法连接服务器，请检查网络或服务器地址。";
        }
        catch (TaskCanceledException)
        {
            StatusText.Text = "连接服务器超时，请稍后重试。";
        }
        catch (Exception exception) when (exception is WebSocketException or TimeoutException)
        {
            StatusText.Text = "无法连接实时通知，消息的反馈状态不会自动刷新。";
        }
    }

    private void ReturnToLogin(string? error)
    {
        // A logout and an expired token can both arrive; only the first opens the login page.
        if (_returningToLogin)
        {
            return;
        }
        _returningToLogin = true;
        var login = new LoginWindow(_settingsService, error);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }
}
