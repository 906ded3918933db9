using System.Diagnostics;

namespace WelviLin.Desktop.Core;

/// <summary>Starts a classified uninstall command.</summary>
public interface IUninstallLauncher
{
    void Launch(LaunchCommand command);
}

/// <summary>
/// <see cref="IUninstallLauncher"/> over <see cref="Process"/>: asks
/// Windows to start the registered program (UAC prompt included) and
/// returns immediately without waiting or reading the exit code.
/// </summary>
public sealed class SystemUninstallLauncher : IUninstallLauncher
{
    /// <summary>Starts the process through the shell; throws IOException
    /// when Windows returns no process.</summary>
    public void Launch(LaunchCommand command)
    {
        // The working directory is taken from the program's own folder.
        var startInfo = new ProcessStartInfo
        {
            FileName = command.FileName,
            Arguments = command.Arguments,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(command.FileName)
        };
        // The runas verb takes effect only because UseShellExecute is true.
        if (command.RequiresElevation)
        {
            startInfo.Verb = "runas";
        }
        // Disposing only releases this handle; the uninstaller keeps running, and its exit code is
        // never read. Process.Start can return null under shell execution, which is turned into an
        // IOException.
        using var process = Process.Start(startInfo)
            ?? throw new IOException("Windows did not start the registered uninstaller.");
    }
}
