using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SolsaVik.Shared.Extensions
{
    public static class Process
    {
        /// <summary>
        /// Runs a program hidden and completes with its exit code, or -1 when it cannot be started.
        /// </summary>
        public static Task<int> StartProcessAsync(string file, string args)
        {
            var done = new TaskCompletionSource<int>();
            var process = new System.Diagnostics.Process
            {
                StartInfo = new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                },
                EnableRaisingEvents = true
            };
            process.Exited += (sender, e) =>
            {
                done.TrySetResult(process.ExitCode);
                process.Dispose();
            };

            try
            {
                process.Start();
            }
            catch (Win32Exception e)
            {
                LogWriter.Capture("Unable to start " + file + ": " + e.Message, "error");
                process.Dispose();
                done.TrySetResult(-1);
            }
            return done.Task;
        }
    }
}
