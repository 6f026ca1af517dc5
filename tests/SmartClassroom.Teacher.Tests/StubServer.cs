/*
 * Wraps an in-process ClassroomServer for tests and adds a helper for waiting on files that other
 * processes write.
 */
using Microsoft.AspNetCore.Builder;

namespace SmartClassroom.Teacher.Tests;

/// <summary>
/// The stand-in classroom server, hosted in-process on 127.0.0.1 with a free port and fresh seed data.
/// </summary>
internal sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<StubServer> StartAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port, and Url reads the bound address back, so it is only
        // meaningful after StartAsync; extra arguments are appended after the defaults.
        var app = ClassroomServer.Program.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return new StubServer(app);
    }

    public static async Task<string> WaitForFileAsync(string path)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, until the file exists and is
        // non-empty; after that it reads anyway, so a file that never appeared throws there.
        for (var i = 0; i < 100 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++)
        {
            await Task.Delay(100);
        }
        return File.ReadAllText(path).Trim();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
