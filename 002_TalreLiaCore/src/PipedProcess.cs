using System.Diagnostics;
using System.Text;

namespace TalreLia.Core;

/// <summary>
/// A started tool process with no window; stderr is always read in the background and only
/// its last few KB are kept, so the tool never blocks on a full error pipe.
/// </summary>
public sealed class PipedProcess : IDisposable
{
    private const int TailChars = 4096;
    private readonly StringBuilder _err = new();
    private readonly Task _errReader;

    public Process Process { get; }

    public PipedProcess(string exe, IEnumerable<string> args, bool redirectStdin, bool redirectStdout)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = redirectStdin,
            RedirectStandardOutput = redirectStdout,
            RedirectStandardError = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process = Process.Start(psi) ?? throw new InvalidOperationException($"Không chạy được {exe}.");
        _errReader = Task.Run(ReadErrorsAsync);
    }

    private async Task ReadErrorsAsync()
    {
        var buf = new char[1024];
        int n;
        while ((n = await Process.StandardError.ReadAsync(buf).ConfigureAwait(false)) > 0)
        {
            lock (_err)
            {
                _err.Append(buf, 0, n);
                if (_err.Length > TailChars) _err.Remove(0, _err.Length - TailChars);
            }
        }
    }

    /// <summary>The last few KB the tool wrote to stderr.</summary>
    public string ErrorTail
    {
        get
        {
            // Once the tool has exited, wait briefly so the tail holds its last words.
            try { if (Process.HasExited) _errReader.Wait(1000); } catch { }
            lock (_err) return _err.ToString();
        }
    }

    /// <summary>Safe to call more than once, and after the process has exited.</summary>
    public void Kill()
    {
        try { if (!Process.HasExited) Process.Kill(true); } catch { }
    }

    public void Dispose()
    {
        Kill();
        Process.Dispose();
    }
}
