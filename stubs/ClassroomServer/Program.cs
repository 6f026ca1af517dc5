// Stand-in for the classroom server and the classroom display, for running the teacher client and
// its tests without the real server: the desktop API, the update feed, the realtime push (the part of
// Pusher protocol 7 that the client uses) and the display's acknowledgement, over in-memory seed data.
// It is not the real server; everything it knows is lost when it stops.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClassroomServer;

public static class Program
{
    private const string AppKey = "classroom-stub";

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        app.UseWebSockets();

        var teachers = new List<Teacher> { new(1, "王老师", "wang", "123456"), new(2, "李老师", "li", "123456") };
        var classrooms = new List<Classroom> { new(1, "三年级一班", 1), new(2, "三年级二班", 1), new(3, "四年级一班", 2) };
        var students = new List<Student>
        {
            new() { Id = 1, Name = "张三", Score = 10, ClassroomId = 1 },
            new() { Id = 2, Name = "李四", Score = 8, ClassroomId = 1 },
            new() { Id = 3, Name = "王五", Score = 12, ClassroomId = 1 },
            new() { Id = 4, Name = "赵六", Score = 5, ClassroomId = 2 },
            new() { Id = 5, Name = "孙七", Score = 9, ClassroomId = 3 }
        };
        var schedule = new List<ScheduleEntry>
        {
            new() { ClassroomId = 1, Weekday = 1, Period = 1, Subject = "语文" },
            new() { ClassroomId = 1, Weekday = 1, Period = 2, Subject = "数学" },
            new() { ClassroomId = 2, Weekday = 2, Period = 1, Subject = "英语" },
            new() { ClassroomId = 3, Weekday = 3, Period = 1, Subject = "科学" }
        };
        var scoreReasons = new[] { new ScoreReason(1, "积极发言", 2), new ScoreReason(2, "按时完成作业", 1), new ScoreReason(3, "课堂违纪", -2) };
        var announcements = new List<Announcement>();
        var tokens = new Dictionary<string, long>();
        long lastTransactionId = 0, lastAnnouncementId = 0;
        // One request at a time changes or reads the seed data.
        var gate = new SemaphoreSlim(1, 1);

        static IResult Error(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);
        Classroom? OwnClassroom(HttpContext http, long id) =>
            classrooms.FirstOrDefault(c => c.Id == id && c.TeacherId == (long)http.Items["teacher"]!);

        var api = app.MapGroup("api").AddEndpointFilter(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                return await next(context);
            }
            finally
            {
                gate.Release();
            }
        });
        var desktop = api.MapGroup("desktop/v1");

        desktop.MapPost("auth/login", (LoginRequest body) =>
        {
            var teacher = teachers.FirstOrDefault(t => t.Account == body.Account && t.Password == body.Password);
            if (teacher is null)
            {
                return Error(422, "账号或密码错误。");
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
            tokens[token] = teacher.Id;
            return Results.Ok(new { token, user = new { teacher.Id, teacher.Name } });
        });

        var signedIn = desktop.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : string.Empty;
            if (!tokens.TryGetValue(token, out var teacherId))
            {
                return Error(401, "登录状态已失效，请重新登录。");
            }
            context.HttpContext.Items["token"] = token;
            context.HttpContext.Items["teacher"] = teacherId;
            return await next(context);
        });

        signedIn.MapDelete("auth/token", (HttpContext http) =>
        {
            tokens.Remove((string)http.Items["token"]!);
            return Results.Ok(new { message = "已退出登录。" });
        });

        signedIn.MapGet("classrooms", (HttpContext http) => Results.Ok(new
        {
            data = classrooms.Where(c => c.TeacherId == (long)http.Items["teacher"]!).Select(c => new { c.Id, c.Name }).ToList()
        }));

        signedIn.MapGet("classrooms/{id:long}", (long id, HttpContext http) =>
        {
            if (OwnClassroom(http, id) is not { } classroom)
            {
                return Error(404, "班级不存在。");
            }
            return Results.Ok(new
            {
                classroom = new { classroom.Id, classroom.Name },
                students = students.Where(s => s.ClassroomId == id).ToList(),
                schedule = schedule.Where(e => e.ClassroomId == id).OrderBy(e => e.Weekday).ThenBy(e => e.Period).ToList(),
                announcements = announcements.Where(a => a.ClassroomId == id).OrderByDescending(a => a.Id).ToList(),
                score_reasons = scoreReasons,
                realtime = new { app_key = AppKey, websocket_url = $"{(http.Request.IsHttps ? "wss" : "ws")}://{http.Request.Host}", channel = $"classroom.{id}" }
            });
        });

        signedIn.MapPut("classrooms/{id:long}/schedule", (long id, ScheduleEntry body, HttpContext http) =>
        {
            if (OwnClassroom(http, id) is null)
            {
                return Error(404, "班级不存在。");
            }
            if (body.Weekday is < 1 or > 7 || body.Period is < 1 or > 8)
            {
                return Error(422, "星期须为 1 到 7，节次须为 1 到 8。");
            }
            schedule.RemoveAll(e => e.ClassroomId == id && e.Weekday == body.Weekday && e.Period == body.Period);
            body.ClassroomId = id;
            schedule.Add(body);
            return Results.Ok(new { message = "课表已保存。", entry = body });
        });

        signedIn.MapPut("students/{id:long}/score", (long id, ScoreRequest body, HttpContext http) =>
        {
            var student = students.FirstOrDefault(s => s.Id == id && OwnClassroom(http, s.ClassroomId) != null);
            if (student is null)
            {
                return Error(404, "学生不存在。");
            }
            if (body.Score < 0)
            {
                return Error(422, "积分不能小于 0。");
            }
            var delta = body.Score - student.Score;
            student.Score = body.Score;
            var copy = new Student { Id = student.Id, Name = student.Name, Score = student.Score };
            return Results.Ok(new
            {
                message = $"{student.Name}的积分已改为 {student.Score}。",
                student = copy,
                transaction = new { id = ++lastTransactionId, delta, balance_after = copy.Score, student = copy }
            });
        });

        signedIn.MapPost("classrooms/{id:long}/announcements", async (long id, HttpContext http) =>
        {
            if (OwnClassroom(http, id) is null)
            {
                return Error(404, "班级不存在。");
            }
            AnnouncementRequest body;
            string? attachmentName = null;
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync();
                body = new AnnouncementRequest(
                    form["type"],
                    long.TryParse(form["student_id"], out var studentId) ? studentId : null,
                    form["office_label"],
                    form["content"],
                    form["display_mode"],
                    int.TryParse(form["duration_seconds"], out var duration) ? duration : 15,
                    int.TryParse(form["repeat_count"], out var repeatCount) ? repeatCount : 1,
                    form["voice_enabled"] == "1",
                    form["requires_feedback"] == "1",
                    DateTimeOffset.TryParse(form["scheduled_at"], out var scheduledAt) ? scheduledAt : null);
                attachmentName = form.Files["attachment"]?.FileName;
            }
            else
            {
                body = (await http.Request.ReadFromJsonAsync<AnnouncementRequest>())!;
            }

            var isCall = body.Type == "call";
            Student? student = null;
            string content;
            if (isCall)
            {
                student = students.FirstOrDefault(s => s.Id == body.StudentId && s.ClassroomId == id);
                if (student is null)
                {
                    return Error(422, "所选学生不在该班级。");
                }
                content = $"请{student.Name}同学到{body.OfficeLabel}";
            }
            else
            {
                content = body.Content?.Trim() ?? string.Empty;
                if (content.Length == 0)
                {
                    return Error(422, "广播内容不能为空。");
                }
            }

            var now = DateTimeOffset.Now;
            var announcement = new Announcement
            {
                Id = ++lastAnnouncementId,
                ClassroomId = id,
                Type = isCall ? "call" : "broadcast",
                Student = student?.Name,
                Content = content,
                DurationSeconds = body.DurationSeconds,
                DisplayMode = body.DisplayMode ?? "banner",
                RepeatCount = body.RepeatCount,
                VoiceEnabled = body.VoiceEnabled,
                RequiresFeedback = body.RequiresFeedback,
                AttachmentName = attachmentName,
                ScheduledAt = body.ScheduledAt,
                Status = body.ScheduledAt > now ? "scheduled" : "sent",
                CreatedAt = now
            };
            announcements.Add(announcement);
            return Results.Json(new { message = isCall ? "叫号已发送。" : "广播已发送。", announcement }, statusCode: 201);
        });

        signedIn.MapDelete("announcements/{id:long}", (long id, HttpContext http) =>
        {
            var announcement = announcements.FirstOrDefault(a => a.Id == id && OwnClassroom(http, a.ClassroomId) != null);
            if (announcement is null)
            {
                return Error(404, "消息不存在。");
            }
            announcements.Remove(announcement);
            return Results.Ok(new { message = "消息已删除。" });
        });

        signedIn.MapDelete("classrooms/{id:long}/announcements", (long id, HttpContext http) =>
        {
            if (OwnClassroom(http, id) is null)
            {
                return Error(404, "班级不存在。");
            }
            var removed = announcements.RemoveAll(a => a.ClassroomId == id);
            return Results.Ok(new { message = $"已清空 {removed} 条消息。" });
        });

        // The channel each open realtime socket has subscribed to; one message is sent at a time.
        var channels = new ConcurrentDictionary<WebSocket, string>();
        var sending = new SemaphoreSlim(1, 1);
        async Task SendAsync(WebSocket socket, object message)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
            }
            finally
            {
                sending.Release();
            }
        }

        app.Map("app/{appKey}", async (string appKey, HttpContext http) =>
        {
            if (appKey != AppKey || !http.WebSockets.IsWebSocketRequest)
            {
                return Error(404, "实时通道不存在。");
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await SendAsync(socket, new { @event = "pusher:connection_established", data = "{\"socket_id\":\"1.1\",\"activity_timeout\":120}" });
            var buffer = new byte[4096];
            try
            {
                WebSocketReceiveResult received;
                while ((received = await socket.ReceiveAsync(buffer, http.RequestAborted)).MessageType != WebSocketMessageType.Close)
                {
                    using var message = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
                    var name = message.RootElement.GetProperty("event").GetString();
                    if (name == "pusher:subscribe")
                    {
                        var channel = message.RootElement.GetProperty("data").GetProperty("channel").GetString()!;
                        channels[socket] = channel;
                        await SendAsync(socket, new { @event = "pusher_internal:subscription_succeeded", channel, data = "{}" });
                    }
                    else if (name == "pusher:ping")
                    {
                        await SendAsync(socket, new { @event = "pusher:pong", data = "{}" });
                    }
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                // The client went away without closing.
            }
            channels.TryRemove(socket, out _);
            return Results.Empty;
        });

        api.MapPost("display/v1/announcements/{id:long}/acknowledge", async (long id, IOptions<JsonOptions> json) =>
        {
            var announcement = announcements.FirstOrDefault(a => a.Id == id);
            if (announcement is null)
            {
                return Error(404, "消息不存在。");
            }
            announcement.AcknowledgedAt = DateTimeOffset.Now;
            announcement.Status = "acknowledged";
            var push = new
            {
                @event = "announcement.updated",
                channel = $"classroom.{announcement.ClassroomId}",
                data = JsonSerializer.Serialize(announcement, json.Value.SerializerOptions)
            };
            foreach (var (socket, channel) in channels)
            {
                if (channel == push.channel)
                {
                    await SendAsync(socket, push);
                }
            }
            return Results.Ok(new { message = "已确认收到。", announcement });
        });

        var package = app.Configuration["Update:Package"];
        api.MapGet("v1/updates/teacher/latest", (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(package))
            {
                return Results.NoContent();
            }
            using var stream = File.OpenRead(package);
            return Results.Ok(new
            {
                version = app.Configuration["Update:Version"],
                force = app.Configuration.GetValue<bool>("Update:Force"),
                download_url = $"{request.Scheme}://{request.Host}/api/v1/updates/teacher/package",
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()
            });
        });
        api.MapGet("v1/updates/teacher/package", () => Results.File(Path.GetFullPath(package!), "application/zip"));

        return app;
    }
}

public record Teacher(long Id, string Name, string Account, string Password);

public record Classroom(long Id, string Name, long TeacherId);

public record ScoreReason(long Id, string Name, int DefaultDelta);

public record LoginRequest(string? Account, string? Password);

public record ScoreRequest(int Score);

public record AnnouncementRequest(
    string? Type,
    long? StudentId,
    string? OfficeLabel,
    string? Content,
    string? DisplayMode,
    int DurationSeconds,
    int RepeatCount,
    bool VoiceEnabled,
    bool RequiresFeedback,
    DateTimeOffset? ScheduledAt);

public sealed class Student
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Score { get; set; }
    [JsonIgnore] public long ClassroomId { get; set; }
}

public sealed class ScheduleEntry
{
    [JsonIgnore] public long ClassroomId { get; set; }
    public int Weekday { get; set; }
    public int Period { get; set; }
    public string Subject { get; set; } = string.Empty;
}

public sealed class Announcement
{
    public long Id { get; set; }
    [JsonIgnore] public long ClassroomId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Student { get; set; }
    public string Content { get; set; } = string.Empty;
    public int DurationSeconds { get; set; }
    public string DisplayMode { get; set; } = string.Empty;
    public int RepeatCount { get; set; }
    public bool VoiceEnabled { get; set; }
    public bool RequiresFeedback { get; set; }
    public string? AttachmentName { get; set; }
    public DateTimeOffset? ScheduledAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
}
