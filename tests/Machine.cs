using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// The programs under test look for and end processes by name, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// A stand-in Windows machine of a test's own (stubs/windows): a fresh root folder and state file,
    /// and the programs run on it through the launcher as the desktop app runs them.
    /// </summary>
    public class Machine : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Stubs = Path.Combine(Repo, "stubs");
        public static readonly string SyvatiaExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syvatia.exe");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        /// <summary>The folder the programs start in; the test runner's when null.</summary>
        public string WorkingDirectory;
        private readonly List<Process> started = new List<Process>();

        public Machine()
        {
            Directory.CreateDirectory(Root);
            File.Copy(Path.Combine(Stubs, "windows.json"), StateFile);
        }

        /// <summary>The desktop app stand-in (stubs/native), built as the launcher builds it.</summary>
        public static string DesktopApp
        {
            get
            {
                string app = Path.Combine(Stubs, "native", "SolsaVik.exe");
                if (!File.Exists(app))
                    Process.Start("gcc", "-o \"" + app + "\" \"" + Path.Combine(Stubs, "native", "desktop_app.c") + "\"").WaitForExit();
                return app;
            }
        }

        /// <summary>A copy of the desktop app stand-in at path, for the programs to start or find.</summary>
        public string InstallApp(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(DesktopApp, path, true);
            return path;
        }

        public string StateFile { get { return Path.Combine(Root, "windows.json"); } }
        public string C { get { return Path.Combine(Root, "C"); } }
        public string Profile { get { return Path.Combine(C, "Users", "alice"); } }
        public string ProgramFilesX86 { get { return Path.Combine(C, "Program Files (x86)"); } }
        /// <summary>The helper program's log; empty when nothing was logged.</summary>
        public string Log
        {
            get
            {
                string log = Path.Combine(C, "ProgramData", "SolsaVik", "logs", "syvatia.log");
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        public JObject State
        {
            get { return JObject.Parse(File.ReadAllText(StateFile)); }
        }

        public void Edit(Action<JObject> change)
        {
            JObject state = State;
            change(state);
            File.WriteAllText(StateFile, state.ToString());
        }

        public JObject Wmi(string cls, string name = null)
        {
            return Wmi(State, cls, name);
        }

        /// <summary>A WMI instance in the given state: the class's first, or the one with that Name.</summary>
        public static JObject Wmi(JObject state, string cls, string name = null)
        {
            var instances = state["wmi"]["root\\cimv2"][cls];
            return (JObject)(name == null ? instances[0] : instances.First(i => (string)i["Name"] == name));
        }

        /// <summary>Sets a registry value on this machine: kind dword, qword, string, expand or multi.</summary>
        public void Reg(string hive, string path, string name, string kind, object value)
        {
            Result r = Run("python3", Path.Combine(Stubs, "bin", "winstate.py"), "reg", "set", hive, path, name, kind, value.ToString());
            if (r.Code != 0) throw new InvalidOperationException(r.Err);
        }

        public string RegGet(string hive, string path, string name)
        {
            return Run("python3", Path.Combine(Stubs, "bin", "winstate.py"), "reg", "get", hive, path, name).Out.Trim();
        }

        /// <summary>Deletes a registry key of this machine with all below it.</summary>
        public void RegDelete(string hive, string path)
        {
            Run("python3", Path.Combine(Stubs, "bin", "winstate.py"), "reg", "delete", hive, path);
        }

        public Result Syvatia(params string[] args)
        {
            return Run(Path.Combine(Stubs, "windows"), new[] { SyvatiaExe }.Concat(args).ToArray());
        }

        public Process StartSyvatia(params string[] args)
        {
            return Start(Path.Combine(Stubs, "windows"), new[] { SyvatiaExe }.Concat(args).ToArray());
        }

        public Result Run(string file, params string[] args)
        {
            using (Process p = Start(file, args))
            {
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(120000)) throw new TimeoutException(file + " " + string.Join(" ", args));
                // A program the command started (the desktop app) may keep its output open.
                Task.WaitAll(new Task[] { output, err }, 5000);
                return new Result
                {
                    Out = output.IsCompleted ? output.Result : "",
                    Err = err.IsCompleted ? err.Result : "",
                    Code = p.ExitCode
                };
            }
        }

        /// <summary>Starts a program on this machine with its standard streams redirected.</summary>
        public Process Start(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (WorkingDirectory != null) info.WorkingDirectory = WorkingDirectory;
            info.EnvironmentVariables["WINDOWS_ROOT"] = Root;
            info.EnvironmentVariables["WINDOWS_STANDIN"] = StateFile;
            foreach (var pair in Env) info.EnvironmentVariables[pair.Key] = pair.Value;
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
            }
            // What the programs started from this machine's folders (the app stand-ins, a proxy copy).
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                try
                {
                    if (int.TryParse(Path.GetFileName(proc), out pid) && File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(Root))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
                // A process that was ending still wrote there; the folder is only a temporary one.
            }
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "SolsaVik.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    public class Result
    {
        public string Out;
        public string Err;
        public int Code;
    }
}
