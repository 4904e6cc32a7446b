using System.ComponentModel;
using System.Diagnostics;

namespace BrimeRex.Core;

/// <summary>Refuses to touch the client folder while its game is running.</summary>
public static class GameProcessGuard
{
    public static void RequireClosed(string root, string executable)
    {
        var program = ClientPaths.Below(root, executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            using (process)
            {
                string? path;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch (Win32Exception)
                {
                    path = null;
                }
                // A path that cannot be read counts as this client's game, the same rule as MainWindow.IsGameOpen.
                if (path is null || Path.GetFullPath(path).Equals(program, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Feche o jogo para verificar e atualizar o cliente.");
                }
            }
        }
    }
}
