using System.Diagnostics;

namespace BrimeRex.Core;

/// <summary>The started game. Disposing releases only the handle; the game keeps running.</summary>
public sealed class GameLaunchProcess : IDisposable
{
    private readonly Process process;

    private GameLaunchProcess(Process process)
    {
        this.process = process;
    }

    /// <summary>
    /// Reading it before the game has exited throws.
    /// </summary>
    public int ExitCode => process.ExitCode;

    /// <summary>
    /// Process.Start can return null when no new process starts; that becomes an IOException.
    /// </summary>
    public static GameLaunchProcess Start(ProcessStartInfo start) =>
        new(Process.Start(start) ?? throw new IOException("O jogo não pôde ser iniciado."));

    public Task WaitForExitAsync(CancellationToken token) => process.WaitForExitAsync(token);

    public void Dispose() => process.Dispose();
}
