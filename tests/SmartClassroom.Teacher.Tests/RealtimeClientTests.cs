/*
 * Checks the push path from a classroom display back to the teacher. A call that needs feedback is
 * sent over the API, RealtimeClient connects with the realtime details from the classroom detail,
 * and a plain HttpClient with no token posts the acknowledgement as a display would. The test then
 * waits for the matching AnnouncementUpdated event.
 */
using System.Net.Http;
using SmartClassroom.Teacher.Models;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher.Tests;

public sealed class RealtimeClientTests
{
    [Fact]
    public async Task TheDisplaysAcknowledgement_ArrivesThroughTheClassroomsChannel()
    {
        await using var server = await StubServer.StartAsync();
        using var client = new ApiClient(server.Url);
        await client.LoginAsync("wang", "123456");
        var call = (await client.SendCallAsync(1, 1, "教务处", new AnnouncementOptions { RequiresFeedback = true })).Announcement;
        using var realtime = new RealtimeClient();
        // TrySetResult keeps later updates from throwing; only the first one completes the task.
        var received = new TaskCompletionSource<AnnouncementDto>();
        // Subscribed before connecting, so an update delivered right after the connection opens is
        // not missed.
        realtime.AnnouncementUpdated += (_, announcement) => received.TrySetResult(announcement);
        await realtime.ConnectAsync((await client.GetClassroomAsync(1)).Realtime!);

        using var display = new HttpClient();
        (await display.PostAsync($"{server.Url}/api/display/v1/announcements/{call.Id}/acknowledge", null)).EnsureSuccessStatusCode();

        // WaitAsync limits the wait to ten seconds, so a lost update fails the test instead of
        // hanging it.
        var update = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((call.Id, "acknowledged"), (update.Id, update.Status));
        Assert.NotNull(update.AcknowledgedAt);
    }
}
