/*
 * Wraps one HttpClient for the teacher desktop REST API under api/desktop/v1. Each public method
 * builds a request, sends it, and hands the response to ReadAsync, which either deserializes the
 * body with the shared snake_case JSON options or throws ApiException. LoginAsync stores the
 * returned token as the default bearer header, so every later call carries it. The first 401 seen
 * by an instance also raises AuthenticationExpired. Broadcasts with an attachment go out as
 * multipart form data; all other writes send JSON.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SmartClassroom.Teacher.Models;

namespace SmartClassroom.Teacher.Services;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Flag used with Interlocked.Exchange: 0 until the first 401, then 1. Nothing shown resets it,
    /// so AuthenticationExpired fires at most once per ApiClient instance.
    /// </summary>
    private int _authenticationExpiredRaised;
    /// <summary>
    /// Shared by outgoing JSON bodies and response parsing. Web defaults plus snake_case mean a DTO
    /// property such as StudentId maps to "student_id". Reading is case-insensitive.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    public ApiClient(string serverUrl)
    {
        var normalized = serverUrl.Trim().TrimEnd('/') + "/";
        // The 20-second timeout covers every request, including multipart uploads.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(normalized, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(20)
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"SmartClassroom-Teacher/{UpdateService.CurrentVersion}");
    }

    /// <summary>
    /// Never null, because the constructor always sets BaseAddress.
    /// </summary>
    public Uri BaseAddress => _httpClient.BaseAddress!;

    /// <summary>
    /// Invoked synchronously inside ReadAsync, just before the ApiException for a 401 is thrown, on
    /// whatever thread the await continued on.
    /// </summary>
    public event EventHandler? AuthenticationExpired;

    /// <summary>
    /// The token is applied only after ReadAsync succeeds; on failure the existing Authorization
    /// header stays as it was. A 401 from this call also counts toward AuthenticationExpired.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string account, string password, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            account,
            password,
            device_name = "教师端 · " + Environment.MachineName
        };
        using var response = await _httpClient.PostAsJsonAsync("api/desktop/v1/auth/login", payload, _jsonOptions, cancellationToken);
        var result = await ReadAsync<LoginResponse>(response, cancellationToken);
        SetToken(result.Token);
        return result;
    }

    /// <summary>
    /// Replaces the default Authorization header, which affects every subsequent request made
    /// through this client.
    /// </summary>
    public void SetToken(string token)
    {
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<CollectionResponse<ClassroomDto>> GetClassroomsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<CollectionResponse<ClassroomDto>>("api/desktop/v1/classrooms", cancellationToken);

    public Task<ClassroomDetailResponse> GetClassroomAsync(long classroomId, CancellationToken cancellationToken = default) =>
        GetAsync<ClassroomDetailResponse>($"api/desktop/v1/classrooms/{classroomId}", cancellationToken);

    /// <summary>
    /// No range checks happen here; weekday, period and subject are sent exactly as given.
    /// </summary>
    public async Task<ScheduleUpdateResponse> UpdateScheduleAsync(long classroomId, int weekday, int period, string subject, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/desktop/v1/classrooms/{classroomId}/schedule", new { weekday, period, subject }, _jsonOptions, cancellationToken);
        return await ReadAsync<ScheduleUpdateResponse>(response, cancellationToken);
    }

    public async Task<ScoreUpdateResponse> SetStudentScoreAsync(long studentId, int score, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/desktop/v1/students/{studentId}/score", new { score }, _jsonOptions, cancellationToken);
        return await ReadAsync<ScoreUpdateResponse>(response, cancellationToken);
    }

    /// <summary>
    /// The payload's member names are already snake_case. ScheduledAt uses the round-trip "O"
    /// format, and when it is null, "scheduled_at": null is still written, since the Web defaults
    /// do not skip nulls.
    /// </summary>
    public async Task<AnnouncementResponse> SendCallAsync(
        long classroomId,
        long studentId,
        string officeLabel,
        AnnouncementOptions options,
        CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            type = "call",
            student_id = studentId,
            office_label = officeLabel,
            display_mode = options.DisplayMode,
            duration_seconds = options.DurationSeconds,
            repeat_count = options.RepeatCount,
            voice_enabled = options.VoiceEnabled,
            requires_feedback = options.RequiresFeedback,
            scheduled_at = options.ScheduledAt?.ToString("O")
        };
        return await SendAnnouncementAsync(classroomId, payload, cancellationToken);
    }

    public async Task<AnnouncementResponse> SendBroadcastAsync(
        long classroomId,
        string content,
        AnnouncementOptions options,
        CancellationToken cancellationToken = default)
    {
        // Only a non-blank path switches to multipart. A missing file makes File.OpenRead throw
        // before any request is sent, and that exception is not an ApiException.
        if (!string.IsNullOrWhiteSpace(options.AttachmentPath))
        {
            // Because of await using, the stream stays open until the method returns, which is
            // after the upload and ReadAsync have finished.
            await using var attachment = File.OpenRead(options.AttachmentPath);
            using var multipart = new MultipartFormDataContent
            {
                { new StringContent("broadcast"), "type" },
                { new StringContent(content), "content" },
                { new StringContent(options.DisplayMode), "display_mode" },
                { new StringContent(options.DurationSeconds.ToString()), "duration_seconds" },
                { new StringContent(options.RepeatCount.ToString()), "repeat_count" },
                { new StringContent(options.VoiceEnabled ? "1" : "0"), "voice_enabled" },
                { new StringContent(options.RequiresFeedback ? "1" : "0"), "requires_feedback" }
            };
            if (options.ScheduledAt is not null)
            {
                multipart.Add(new StringContent(options.ScheduledAt.Value.ToString("O")), "scheduled_at");
            }
            // The StreamContent is added to multipart, so disposing multipart at the end of the
            // block disposes it too.
            var file = new StreamContent(attachment);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Only the file name is sent, never the local directory.
            multipart.Add(file, "attachment", Path.GetFileName(options.AttachmentPath));
            using var multipartResponse = await _httpClient.PostAsync(
                $"api/desktop/v1/classrooms/{classroomId}/announcements",
                multipart,
                cancellationToken);
            return await ReadAsync<AnnouncementResponse>(multipartResponse, cancellationToken);
        }

        // Same fields as the multipart form, minus the attachment, sent as JSON through
        // SendAnnouncementAsync.
        var payload = new
        {
            type = "broadcast",
            content,
            display_mode = options.DisplayMode,
            duration_seconds = options.DurationSeconds,
            repeat_count = options.RepeatCount,
            voice_enabled = options.VoiceEnabled,
            requires_feedback = options.RequiresFeedback,
            scheduled_at = options.ScheduledAt?.ToString("O")
        };
        return await SendAnnouncementAsync(classroomId, payload, cancellationToken);
    }

    /// <summary>
    /// The response body is read only to surface server errors as ApiException; the parsed result
    /// is discarded.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/desktop/v1/auth/token");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await ReadAsync<MessageResponse>(response, cancellationToken);
    }

    public async Task<MessageResponse> DeleteAnnouncementAsync(long announcementId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/desktop/v1/announcements/{announcementId}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<MessageResponse>(response, cancellationToken);
    }

    public async Task<MessageResponse> ClearAnnouncementsAsync(long classroomId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/desktop/v1/classrooms/{classroomId}/announcements");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<MessageResponse>(response, cancellationToken);
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Shared GET path for the read-only endpoints.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<AnnouncementResponse> SendAnnouncementAsync(long classroomId, object payload, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/desktop/v1/classrooms/{classroomId}/announcements",
            payload,
            _jsonOptions,
            cancellationToken);
        return await ReadAsync<AnnouncementResponse>(response, cancellationToken);
    }

    /// <summary>
    /// On success, a body that deserializes to null (for example a literal null) becomes an
    /// ApiException carrying the success status. Malformed JSON surfaces as a JsonException from
    /// ReadFromJsonAsync rather than an ApiException.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
            return data ?? throw new ApiException("服务器返回了空数据。", response.StatusCode);
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A server-supplied "message" wins. Otherwise a fixed text is chosen by status. For
        // example, a 404 with an HTML body fails to parse and yields the not-found text, while a
        // 500 without a message yields the generic text containing 500.
        var serverMessage = TryReadErrorMessage(body) ?? response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "登录状态已失效，请重新登录。",
            HttpStatusCode.Forbidden => "当前账号没有权限执行此操作。",
            HttpStatusCode.NotFound => "请求的数据不存在。",
            HttpStatusCode.UnprocessableEntity => "输入内容有误，请检查后重试。",
            _ => $"服务器请求失败（{(int)response.StatusCode}）。"
        };
        // Exchange returns the previous value, so only the first 401 ever observed (even across
        // concurrent calls) sees 0 and raises the event.
        if (response.StatusCode == HttpStatusCode.Unauthorized &&
            Interlocked.Exchange(ref _authenticationExpiredRaised, 1) == 0)
        {
            AuthenticationExpired?.Invoke(this, EventArgs.Empty);
        }
        throw new ApiException(serverMessage, response.StatusCode);
    }

    /// <summary>
    /// Returns null for an empty or non-JSON body, for a root without "message", and for a JSON
    /// null message. A non-object root makes TryGetProperty throw InvalidOperationException, which
    /// is caught below.
    /// </summary>
    private string? TryReadErrorMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var message))
            {
                // If "message" is not a string, for example a number, GetString throws
                // InvalidOperationException, which is swallowed below too.
                return message.GetString();
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }
        return null;
    }
}

/// <summary>
/// Carries the HTTP status so that callers can tell cases such as 401 and 422 apart without parsing
/// the message.
/// </summary>
public sealed class ApiException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
