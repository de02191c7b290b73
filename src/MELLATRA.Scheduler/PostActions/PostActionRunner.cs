/*
 * Turns a PostAction value into one system step: an OS command run through RunCmd, a call into
 * NetworkChecker, or a shell launch of the given program. Each process is started and its handle
 * disposed at once without waiting, so Execute returns before the action takes effect, and
 * exceptions from Process.Start are not caught here but reach the caller.
 */
using MELLATRA.Scheduler.Models;
using MELLATRA.Scheduler.Triggers;
using System.Diagnostics;

namespace MELLATRA.Scheduler.PostActions;

/// <summary>
/// Executes the chosen <see cref="PostAction"/> after one or more
/// scheduled downloads have completed.
/// </summary>
public static class PostActionRunner
{
    public static void Execute(PostAction action, string program = "")
    {
        switch (action)
        {
            case PostAction.Nothing:
                break;

            case PostAction.Shutdown:
                // /s = shutdown  /t 60 = 60-second grace period  /c = comment
                RunCmd("shutdown", "/s /t 60 /c \"MELLATRA: all downloads complete.\"");
                break;

            case PostAction.Sleep:
                RunCmd("rundll32", "powrprof.dll,SetSuspendState 0,1,0");
                break;

            case PostAction.Hibernate:
                RunCmd("shutdown", "/h");
                break;

            case PostAction.DisconnectInternet:
                NetworkChecker.DisconnectInternet();
                break;

            case PostAction.RunProgram:
                // A blank or whitespace-only program path does nothing instead of trying to start
                // an empty file name.
                if (!string.IsNullOrWhiteSpace(program))
                {
                    Process.Start(new ProcessStartInfo(program)
                    {
                        UseShellExecute = true,
                    })?.Dispose();
                }
                break;
        }
    }

    /// <summary>
    /// Runs the executable directly with no console window; its exit code and output are never
    /// read.
    /// </summary>
    private static void RunCmd(string exe, string args) =>
        Process.Start(new ProcessStartInfo(exe, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        })?.Dispose();
}
