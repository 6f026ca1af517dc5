/*
 * Plain data classes that carry request options and response payloads between the teacher client
 * and its server. The response wrappers nest the smaller DTOs, and ClassroomDetailResponse gathers
 * a classroom's students, schedule, announcements, score reasons and realtime settings in one
 * object. AnnouncementDto is the only type that raises change notifications, so a bound view can
 * refresh its status after it is first shown. Non-nullable nested members start as empty instances
 * or lists, so only the members declared nullable need null checks.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SmartClassroom.Teacher.Models;

/// <summary>
/// Only Status and AcknowledgedAt raise PropertyChanged; the other setters are plain
/// auto-properties, so a view bound to them is not told about later changes.
/// </summary>
public sealed class AnnouncementDto : INotifyPropertyChanged
{
    private string _status = string.Empty;
    private DateTimeOffset? _acknowledgedAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Student { get; set; }
    public string Content { get; set; } = string.Empty;
    public int DurationSeconds { get; set; }
    public string DisplayMode { get; set; } = string.Empty;
    public int RepeatCount { get; set; } = 1;
    public bool VoiceEnabled { get; set; }
    public bool RequiresFeedback { get; set; }
    public string? AttachmentName { get; set; }
    public DateTimeOffset? ScheduledAt { get; set; }

    public string Status
    {
        get => _status;
        set
        {
            // Assigning the value it already holds returns early and raises no events.
            if (_status == value)
            {
                return;
            }

            _status = value;
            OnPropertyChanged();
            // StatusText has no setter, so its notification is raised by hand to make bindings
            // re-read it.
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public DateTimeOffset? AcknowledgedAt
    {
        get => _acknowledgedAt;
        set
        {
            // DateTimeOffset equality compares instants, so the same moment given with a different
            // offset counts as unchanged and raises no event.
            if (_acknowledgedAt == value)
            {
                return;
            }

            _acknowledgedAt = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Any Type other than "call", including an empty string, gets the second label.
    /// </summary>
    public string TypeText => Type == "call" ? "叫号" : "广播";

    /// <summary>
    /// An unrecognised mode falls through to the raw DisplayMode string, so it still shows as text.
    /// </summary>
    public string DisplayModeText => DisplayMode switch
    {
        "banner" => "顶部横幅",
        "popup" => "弹窗显示",
        "fullscreen" => "全屏显示",
        _ => DisplayMode
    };

    /// <summary>
    /// An acknowledgement time takes precedence; only without one does RequiresFeedback choose
    /// between the other two labels. The time is converted to local time, so 08:30:05 UTC shows as
    /// 16:30:05 on a UTC+8 machine.
    /// </summary>
    public string StatusText => AcknowledgedAt is { } acknowledgedAt
        ? $"已收到 {acknowledgedAt.LocalDateTime:HH:mm:ss}"
        : RequiresFeedback ? "等待反馈" : "已发送";

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Defaults when the caller sets nothing: banner mode, 15 seconds, one repeat, voice on, feedback
/// off, no schedule and no attachment.
/// </summary>
public sealed class AnnouncementOptions
{
    public string DisplayMode { get; set; } = "banner";
    public int DurationSeconds { get; set; } = 15;
    public int RepeatCount { get; set; } = 1;
    public bool VoiceEnabled { get; set; } = true;
    public bool RequiresFeedback { get; set; }
    public DateTimeOffset? ScheduledAt { get; set; }
    public string? AttachmentPath { get; set; }
}

public sealed class ScoreReasonDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DefaultDelta { get; set; }
}

public sealed class RealtimeDto
{
    public string AppKey { get; set; } = string.Empty;
    public string WebsocketUrl { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
}

public sealed class ScoreUpdateResponse
{
    public string Message { get; set; } = string.Empty;
    public StudentDto? Student { get; set; }
    public ScoreTransactionDto? Transaction { get; set; }
}

public sealed class ScoreTransactionDto
{
    public long Id { get; set; }
    public int Delta { get; set; }
    public int BalanceAfter { get; set; }
    public StudentDto? Student { get; set; }
}

public sealed class AnnouncementResponse
{
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Starts as a new empty DTO, so an absent announcement yields an empty object rather than
    /// null.
    /// </summary>
    public AnnouncementDto Announcement { get; set; } = new();
}

public sealed class MessageResponse
{
    public string Message { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public UserDto User { get; set; } = new();
}

public sealed class UserDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class CollectionResponse<T>
{
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<T> Data { get; set; } = [];
}

public sealed class ClassroomDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class StudentDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; }
}

public sealed class ScheduleEntryDto
{
    public int Weekday { get; set; }
    public int Period { get; set; }
    public string Subject { get; set; } = string.Empty;
}

public sealed class ClassroomDetailResponse
{
    public ClassroomDto Classroom { get; set; } = new();
    public List<StudentDto> Students { get; set; } = [];
    public List<ScheduleEntryDto> Schedule { get; set; } = [];
    public List<AnnouncementDto> Announcements { get; set; } = [];
    public List<ScoreReasonDto> ScoreReasons { get; set; } = [];
    /// <summary>
    /// Unlike the other members this can be null, so code reading it must handle a missing value.
    /// </summary>
    public RealtimeDto? Realtime { get; set; }
}

public sealed class ScheduleUpdateResponse
{
    public string Message { get; set; } = string.Empty;
    public ScheduleEntryDto Entry { get; set; } = new();
}
