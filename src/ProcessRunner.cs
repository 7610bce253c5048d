/*
 * Runs an external process, merges both output streams line by line into one callback, and returns
 * its exit code. Cancelling the token runs the optional cancel callback and then kills the whole
 * process tree on a worker thread. A caller can also receive the process right after it starts.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace RecompCook;

public static class ProcessRunner
{
    public static async Task<int> RunAsync(
        ProcessStartInfo psi,
        Action<string> onLine,
        CancellationToken ct,
        Action? onCancel = null,
        bool holdInput = false,
        Action<Process>? started = null)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        // Git for Windows prints "Press any key" and waits when asked for credentials on a console it
        // can't talk to, so the caller decides whether standard input stays open.
        psi.RedirectStandardInput = holdInput;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;

        using var p = new Process { StartInfo = psi };
        // A null Data marks the end of a stream and is skipped.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The caller gets the process the moment it exists, so it can hold onto it to kill later.
        if (started is not null)
        {
            // If the started callback throws, the process tree is killed so nothing keeps running
            // without an owner, and the exception is rethrown.
            try { started(p); } catch { try { p.Kill(entireProcessTree: true); } catch { } throw; }
        }

        // Work moves to the thread pool so the code that cancels the token doesn't wait on
        // onCancel or the kill; failures of either are swallowed.
        using var reg = ct.Register(() => { Task.Run(() =>
        {
            try { onCancel?.Invoke(); } catch { }
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        }); });

        await p.WaitForExitAsync();
        // The parameterless wait also lets the redirected-output handlers finish, so every line
        // has reached onLine before the exit code is returned.
        p.WaitForExit();
        return p.ExitCode;
    }
}
