/*
 * Exercises ApiClient end to end against a StubServer that xUnit starts fresh for each test
 * through IAsyncLifetime, so seed data and any changes never carry over from one test to the next.
 * Most tests sign in through SignInAsync, call one group of endpoints (classrooms, timetable,
 * scores, calls, broadcasts, deletion) and check the returned DTOs. Failures are checked as an
 * ApiException carrying the HTTP status. The last test shows that after logout, authenticated
 * calls fail with 401 while AuthenticationExpired fires a single time.
 */
using System.Net;
using SmartClassroom.Teacher.Models;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher.Tests;

public sealed class ApiClientTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs; null! only quiets the nullable
    /// warning until then.
    /// </summary>
    private StubServer _server = null!;

    public async Task InitializeAsync() => _server = await StubServer.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Returns a client that already holds the token from a successful login; the caller owns it
    /// and disposes it with using.
    /// </summary>
    private async Task<ApiClient> SignInAsync()
    {
        var client = new ApiClient(_server.Url);
        await client.LoginAsync("wang", "123456");
        return client;
    }

    /// <summary>
    /// Fails the test unless the call throws ApiException, then compares its StatusCode, so each
    /// refused request takes one line.
    /// </summary>
    private static async Task AssertFailsAsync(HttpStatusCode statusCode, Func<Task> call) =>
        Assert.Equal(statusCode, (await Assert.ThrowsAsync<ApiException>(call)).StatusCode);

    [Fact]
    public async Task Login_GivesTheTeacher_AndAWrongPasswordGivesTheServersMessage()
    {
        using var client = new ApiClient(_server.Url);
        // The failed login runs first on the same client, which shows a wrong password leaves the
        // client usable for the next attempt.
        var error = await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync("wang", "wrong"));
        Assert.Equal("账号或密码错误。", error.Message);

        var login = await client.LoginAsync("wang", "123456");
        Assert.Equal("王老师", login.User.Name);
    }

    [Fact]
    public async Task Classrooms_AreTheTeachersOwn_WithStudentsTimetableAndScoreReasons()
    {
        using var client = await SignInAsync();
        var classrooms = await client.GetClassroomsAsync();
        // Sequence equality compares element by element, so the seed order of the two classrooms
        // matters as well as their names.
        Assert.Equal(["三年级一班", "三年级二班"], classrooms.Data.Select(c => c.Name));

        var detail = await client.GetClassroomAsync(classrooms.Data[0].Id);
        Assert.Contains(detail.Students, s => s.Name == "张三" && s.Score == 10);
        Assert.Contains(detail.Schedule, e => e.Weekday == 1 && e.Period == 2 && e.Subject == "数学");
        Assert.Contains(detail.ScoreReasons, r => r.Name == "积极发言" && r.DefaultDelta == 2);
    }

    [Fact]
    public async Task Timetable_ChangeGivesTheEntry_AndOutOfRangeIsRefused()
    {
        using var client = await SignInAsync();
        // Weekday 1 and period 2 are read back in the assertion below; weekday 8 in the next call
        // is outside the range the server accepts, so it answers 422.
        var response = await client.UpdateScheduleAsync(1, 1, 2, "美术");
        Assert.Equal((1, 2, "美术"), (response.Entry.Weekday, response.Entry.Period, response.Entry.Subject));
        await AssertFailsAsync(HttpStatusCode.UnprocessableEntity, () => client.UpdateScheduleAsync(1, 8, 1, "美术"));
    }

    [Fact]
    public async Task Score_ChangeGivesTheDelta()
    {
        using var client = await SignInAsync();
        // Student 1 starts at the seeded score of 10 on this fresh server, so setting 7 records a
        // delta of 7 − 10 = −3 and a balance of 7.
        var response = await client.SetStudentScoreAsync(1, 7);
        Assert.Equal((-3, 7, 7), (response.Transaction!.Delta, response.Transaction.BalanceAfter, response.Student!.Score));
    }

    [Fact]
    public async Task Call_NamesTheStudentAndTheOffice()
    {
        using var client = await SignInAsync();
        var options = new AnnouncementOptions { DisplayMode = "popup", RequiresFeedback = true };
        // The server builds the content from the student's name and the office label, and
        // RequiresFeedback shows up as the waiting status text.
        var call = (await client.SendCallAsync(1, 1, "教务处", options)).Announcement;
        Assert.Equal(("call", "张三", "请张三同学到教务处", "popup", "等待反馈"), (call.Type, call.Student, call.Content, call.DisplayMode, call.StatusText));
    }

    [Fact]
    public async Task Broadcast_AsJsonAndWithAnAttachment_IsSent()
    {
        using var client = await SignInAsync();
        // A send time an hour ahead makes the status "scheduled", while the attachment broadcast
        // below has none and comes back "sent".
        var scheduled = await client.SendBroadcastAsync(1, "明天春游", new AnnouncementOptions { ScheduledAt = DateTimeOffset.Now.AddHours(1) });
        Assert.Equal(("broadcast", "scheduled"), (scheduled.Announcement.Type, scheduled.Announcement.Status));

        // A new temp subdirectory keeps the file name exact; the server reports only the name, not
        // the folder.
        var attachmentPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "春游须知.txt");
        File.WriteAllText(attachmentPath, "带好水杯");
        var options = new AnnouncementOptions { AttachmentPath = attachmentPath, VoiceEnabled = false, RepeatCount = 2 };
        var withAttachment = (await client.SendBroadcastAsync(1, "请看附件", options)).Announcement;
        Assert.Equal(("春游须知.txt", "sent", false, 2), (withAttachment.AttachmentName, withAttachment.Status, withAttachment.VoiceEnabled, withAttachment.RepeatCount));
    }

    [Fact]
    public async Task DeleteOne_AndClearAll()
    {
        using var client = await SignInAsync();
        var options = new AnnouncementOptions();
        var first = await client.SendBroadcastAsync(1, "第一条", options);
        await client.SendBroadcastAsync(1, "第二条", options);

        // After deleting the first broadcast only the second remains, so clearing then reports a
        // count of 1.
        await client.DeleteAnnouncementAsync(first.Announcement.Id);
        Assert.Equal(["第二条"], (await client.GetClassroomAsync(1)).Announcements.Select(a => a.Content));
        Assert.Equal("已清空 1 条消息。", (await client.ClearAnnouncementsAsync(1)).Message);
        Assert.Empty((await client.GetClassroomAsync(1)).Announcements);
    }

    [Fact]
    public async Task Logout_EndsTheToken_AndAuthenticationExpiredIsRaisedOnce()
    {
        using var client = await SignInAsync();
        var raised = 0;
        // Counts how often the event is raised; two 401 responses follow, yet the count must end
        // at 1.
        client.AuthenticationExpired += (_, _) => raised++;
        await client.LogoutAsync();

        await AssertFailsAsync(HttpStatusCode.Unauthorized, () => client.GetClassroomsAsync());
        await AssertFailsAsync(HttpStatusCode.Unauthorized, () => client.GetClassroomAsync(1));
        Assert.Equal(1, raised);
    }
}
