using System.IO;

namespace TalreLia.Core;

/// <summary>Runs a tool to completion and collects its output; cancelling kills it.</summary>
public static class ProcessRunner
{
    public static async Task<(int code, string stdout, string stderr)> RunTextAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        var (code, stdout, stderr) = await RunBytesAsync(exe, args, ct).ConfigureAwait(false);
        return (code, System.Text.Encoding.UTF8.GetString(stdout), stderr);
    }

    public static async Task<(int code, byte[] stdout, string stderr)> RunBytesAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        using var p = new PipedProcess(exe, args, false, true);
        using var reg = ct.Register(p.Kill);
        using var ms = new MemoryStream();
        // stderr is drained by PipedProcess in the background, so reading stdout here cannot
        // leave either pipe full.
        await p.Process.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
        await p.Process.WaitForExitAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return (p.Process.ExitCode, ms.ToArray(), p.ErrorTail);
    }
}
