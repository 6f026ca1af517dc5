using System.Diagnostics;

namespace SmartClassroom.Teacher.Services;

/// <summary>
/// The update mode of the staged client: started as `--update "target exe" process-id`, it waits
/// for the old client to end, copies its own folder over the target's and starts the target.
/// </summary>
public static class UpdateBootstrap
{
    public static bool IsUpdateMode(string[] args) => args.Length > 0 && args[0] == "--update";

    public static async Task ApplyAndRestartAsync(string[] args)
    {
        var targetExe = args[1];
        if (args.Length > 2 && int.TryParse(args[2], out var processId))
        {
            try
            {
                using var oldProcess = Process.GetProcessById(processId);
                await oldProcess.WaitForExitAsync();
            }
            catch (ArgumentException)
            {
                // The old client has already ended.
            }
        }

        var sourceFolder = AppContext.BaseDirectory;
        var targetFolder = Path.GetDirectoryName(Path.GetFullPath(targetExe))!;
        foreach (var file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
        Process.Start(new ProcessStartInfo(targetExe) { UseShellExecute = false })?.Dispose();
    }
}
