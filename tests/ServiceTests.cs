/*
 * Runs the service's pipe commands, fixes and auto-updater inside the test process against a
 * simulated machine, and checks them from the desktop app's end of the named pipe. One fixture is
 * shared by every test in the "Service" collection. It sets environment variables and registry
 * values before anything opens the registry, starts an HTTP feed on loopback, builds the Program
 * statics and connects a pipe client whose background reader appends all server text to one
 * buffer. Tests take a mark (buffer length or event count) before sending and then wait only for
 * text or events past it, so output from earlier tests can't satisfy a later wait. State persists
 * across tests, so several tests restore what they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using evtazo;
using evtazo.AutoUpdate;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolsaVik.Shared;
using Xunit;

namespace tests
{
    /// <summary>
    /// xUnit gives every class marked [Collection("Service")] the same ServiceFixture instance and
    /// runs those tests one after another, which the shared pipe, feed and machine state depend on.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The service's jobs joined in-process as Main joins them (Main can't start under Mono), on one
    /// stand-in machine for the whole process, as Mono reads the registry's location once. Also the
    /// desktop app's end of the pipe and an update feed on loopback, named by AutoUpdateUrl.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Written as the installed DisplayVersion; feed answers built from it mean "no newer
        /// version".
        /// </summary>
        public const string Installed = "2.0.0";
        /// <summary>
        /// Installer properties key that gets Publisher and DisplayVersion; the constructor reads
        /// it back through the registry API to prove the redirection took effect.
        /// </summary>
        private const string Product = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\4B1D0C7E\InstallProperties";

        public readonly Machine Machine = new Machine();
        /// <summary>
        /// Path of each request the feed received, in arrival order; tests skip the count taken
        /// before sending to see only their own requests.
        /// </summary>
        public readonly List<string> FeedRequests = new List<string>();
        /// <summary>The feed's answer to an update check: "&lt;version&gt; &lt;sha512&gt;".</summary>
        public string FeedAnswer;
        /// <summary>How long the feed waits before it answers, in milliseconds.</summary>
        public int FeedDelay;
        /// <summary>
        /// Bytes served for a download request; tests hash them to build an answer whose checksum
        /// matches or not.
        /// </summary>
        public readonly byte[] Msi = Encoding.ASCII.GetBytes("stand-in installer");

        /// <summary>
        /// One (name, state, error) triple per AppEvents IPC event, guarded by its own lock because
        /// handlers and AwaitEvents run on different threads.
        /// </summary>
        private readonly List<string[]> events = new List<string[]>();
        /// <summary>
        /// All text decoded from the pipe since the first connection; Reopen never clears it, so
        /// marks taken earlier stay valid indexes.
        /// </summary>
        private readonly StringBuilder received = new StringBuilder();
        private readonly HttpListener feed = new HttpListener();
        /// <summary>
        /// Each variable's value from before the fixture set it; Dispose writes these back, and a
        /// null restores the variable as unset.
        /// </summary>
        private readonly Dictionary<string, string> savedEnv = new Dictionary<string, string>();
        /// <summary>
        /// Snapshot of the temp directory at start, so Dispose deletes only installer files created
        /// during the run.
        /// </summary>
        private readonly string[] tempFiles = Directory.GetFiles(Path.GetTempPath());
        /// <summary>
        /// Current pipe client; Reopen replaces it.
        /// </summary>
        private NamedPipeClientStream pipe;

        public ServiceFixture()
        {
            // The product values go into the machine's state before MONO_REGISTRY_PATH points the
            // registry at it.
            Machine.Reg("HKLM", Product, "Publisher", "string", "SolsaVik Ltd");
            Machine.Reg("HKLM", Product, "DisplayVersion", "string", Installed);
            SetEnv("WINDOWS_ROOT", Machine.Root);
            SetEnv("WINDOWS_STANDIN", Machine.StateFile);
            SetEnv("MONO_REGISTRY_PATH", Path.Combine(Machine.Root, "registry"));
            // The stub bin directory is put first on PATH so programs started by name resolve
            // there before the real ones.
            SetEnv("PATH", Path.Combine(Machine.Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            SetEnv("USERNAME", "alice");
            // Taken from the machine's Win32_ComputerSystem entry so the environment and WMI
            // report the same computer name.
            SetEnv("COMPUTERNAME", (string)Machine.Wmi("Win32_ComputerSystem")["Name"]);
            SetEnv("SystemDrive", Machine.C);
            SetEnv("ProgramData", Path.Combine(Machine.C, "ProgramData"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Product))
            {
                // A mismatch means the registry was read from some other location, and every later
                // registry assertion would be meaningless.
                if ((string)key?.GetValue("Publisher") != "SolsaVik Ltd")
                    throw new InvalidOperationException("Mono's registry was opened before MONO_REGISTRY_PATH named the machine's");
            }

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            feed.Prefixes.Add(url);
            feed.Start();
            // The feed loop runs on the thread pool until Dispose closes the listener.
            Task.Run(ServeFeed);

            Program.AppEvents = new AppEvents();
            // The feed URL goes in as AutoUpdateUrl so the updater contacts this listener.
            Program.CLIConfig = new CLIConfig(new[] { "AutoUpdateUrl=" + url });
            Program.SentryClient = new ErrorReporting();
            // Only the constructor's effects matter here; the instance is not kept.
            new Fix();
            Program.IPC = new IPCServer();
            Program.MSIUpdater = new AutoUpdater(forceUpdate: false);
            // Connecting must follow the IPCServer's creation, because Connect waits at most 10
            // seconds for the server's pipe to exist.
            Attach();
        }

        /// <summary>A new pipe server after the install path closed the old one.</summary>
        public void Reopen()
        {
            // A fresh AppEvents needs the recording handler attached again, which Attach does; the
            // events list and received text carry over.
            Program.AppEvents = new AppEvents();
            Program.IPC = new IPCServer();
            Attach();
        }

        private void Attach()
        {
            Program.AppEvents.OnElectronIPCEvent += (name, state, error) =>
            {
                // Locked because AwaitEvents reads the list from the test thread.
                lock (events) events.Add(new[] { name, state, error });
            };
            pipe = new NamedPipeClientStream(".", "SolsaVik.service", PipeDirection.InOut, PipeOptions.Asynchronous);
            // Throws TimeoutException if no server pipe appears within 10 seconds.
            pipe.Connect(10000);
            // The reader keeps the client it was started with, so after Reopen the old thread ends
            // on its own pipe rather than switching to the new one.
            NamedPipeClientStream client = pipe;
            // Background, so a blocked Read does not keep the test process alive.
            new Thread(() => Read(client)) { IsBackground = true }.Start();
        }

        private void Read(NamedPipeClientStream client)
        {
            var buffer = new byte[4096];
            // Sized to the most chars that 4096 bytes can decode to, so GetChars never overruns;
            // the stateful decoder holds a UTF-8 sequence split across two reads until its
            // remaining bytes arrive.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            try
            {
                int n;
                // Read returns 0 once the server closes its end, which ends the loop.
                while ((n = client.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        received.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                        // Wakes any Await blocked in Monitor.Wait so it re-checks the new text.
                        Monitor.PulseAll(received);
                    }
                }
            }
            catch (Exception)
            {
                // The server went away.
            }
        }

        private async Task ServeFeed()
        {
            while (feed.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once Dispose closes the listener; the loop ends
                    // quietly then.
                    context = await feed.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                lock (FeedRequests) FeedRequests.Add(path);
                // Requests are served one at a time, so while FeedDelay holds one request any
                // other waits behind it.
                await Task.Delay(FeedDelay);
                // "/msi/update/..." gets FeedAnswer as text, "/msi/download/.../latest" gets the
                // installer bytes, and every other path gets a 404.
                byte[] body = path.StartsWith("/msi/update/") ? Encoding.ASCII.GetBytes(FeedAnswer)
                    : path.StartsWith("/msi/download/") && path.EndsWith("/latest") ? Msi : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Current length of received text; pass it to Await to skip everything already read.
        /// </summary>
        public int PipeMark { get { lock (received) return received.Length; } }
        public int EventMark { get { lock (events) return events.Count; } }

        /// <summary>
        /// Writes the message as raw UTF-8 with no terminator and flushes so the server sees it at
        /// once.
        /// </summary>
        public void Send(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }

        /// <summary>The pipe's text since mark, once it holds expected.</summary>
        public string Await(int mark, string expected)
        {
            // Gives up after 30 seconds with the text seen so far in the exception.
            DateTime end = DateTime.Now.AddSeconds(30);
            lock (received)
            {
                // Searches only from mark onward; with mark 120 a reply at index 80 does not
                // count.
                while (received.ToString(mark, received.Length - mark).IndexOf(expected, StringComparison.Ordinal) < 0)
                {
                    if (DateTime.Now > end) throw new TimeoutException("no \"" + expected + "\" in \"" + received.ToString(mark, received.Length - mark) + "\"");
                    // The 200 ms timeout re-checks the deadline even if no more text arrives to
                    // pulse the monitor; Wait releases the lock so the reader can append.
                    Monitor.Wait(received, 200);
                }
                return received.ToString(mark, received.Length - mark);
            }
        }

        public string Ask(string message, string expected)
        {
            // The mark is taken before sending so a reply that arrives immediately still falls in
            // the window.
            int mark = PipeMark;
            Send(message);
            return Await(mark, expected);
        }

        /// <summary>The AppEvents (name, state, error) raised since mark, once there are count of them.</summary>
        public List<string[]> AwaitEvents(int mark, int count)
        {
            // Events are polled every 100 ms for up to 60 seconds, since nothing pulses on a new
            // event; the result holds every event since mark and may exceed count.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                lock (events)
                {
                    List<string[]> since = events.Skip(mark).ToList();
                    if (since.Count >= count) return since;
                    if (DateTime.Now > end) throw new TimeoutException("only " + string.Join(" ", since.Select(e => e[1])));
                }
                Thread.Sleep(100);
            }
        }

        private void SetEnv(string name, string value)
        {
            // Overwrites any earlier saved value; each name is set only once, so the saved value
            // is the one from before the fixture.
            savedEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            // The updater and IPC server are stopped before the pipe and feed close, the
            // environment is restored, new installer files from temp are deleted and the machine
            // is disposed last.
            Program.MSIUpdater.Stop();
            Program.IPC.Cleanup();
            pipe.Dispose();
            feed.Close();
            foreach (var pair in savedEnv) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            foreach (string file in Directory.GetFiles(Path.GetTempPath()).Except(tempFiles).Where(f => f.Contains("SolsaVik-") && f.EndsWith(".msi")))
                File.Delete(file);
            Machine.Dispose();
        }
    }

    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Service key whose Start value the firewall tests set.
        /// </summary>
        private const string Mpssvc = @"SYSTEM\CurrentControlSet\Services\mpssvc";
        /// <summary>
        /// Ends in a backslash so a profile name can be appended.
        /// </summary>
        private const string FirewallPolicy = @"System\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\";
        private static readonly string[] Profiles = { "DomainProfile", "StandardProfile", "PublicProfile" };
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void UnknownCommandIsAnsweredAsMissing()
        {
            // Commands go in as "COMMAND:<id>"; replies come back as
            // "COMMAND_PASSING:<id>,<message>" or "COMMAND_FAILING:<id>,<message>".
            service.Ask("COMMAND:NOPE", "COMMAND_FAILING:NOPE,command does not exist");
        }

        [Fact]
        public void FirewallFixTurnsOnEveryProfile()
        {
            // Start 2 with every profile's flag at 0 leaves the profile flags as the only thing to
            // fix.
            service.Machine.Reg("HKLM", Mpssvc, "Start", "dword", 2);
            foreach (string profile in Profiles) service.Machine.Reg("HKLM", FirewallPolicy + profile, "EnableFirewall", "dword", 0);
            service.Ask("COMMAND:FWEN", "COMMAND_PASSING:FWEN,Ok.");
            // RegGet returns values as strings, so the dword 1 is compared as "1".
            Assert.All(Profiles, p => Assert.Equal("1", service.Machine.RegGet("HKLM", FirewallPolicy + p, "EnableFirewall")));
        }

        [Fact]
        public void FirewallFixEnablesAndStartsADisabledFirewallService()
        {
            // Start 4 and a stopped service: the fix must both change Start to 2 and start the
            // service.
            service.Machine.Reg("HKLM", Mpssvc, "Start", "dword", 4);
            service.Machine.Edit(s => FirewallService(s)["State"] = "Stopped");
            // Only the reply prefix is awaited here.
            service.Ask("COMMAND:FWEN", "COMMAND_PASSING:FWEN,");
            Assert.Equal("2", service.Machine.RegGet("HKLM", Mpssvc, "Start"));
            Assert.Equal("Auto", (string)FirewallService(service.Machine.State)["StartMode"]);
            Assert.Equal("Running", (string)FirewallService(service.Machine.State)["State"]);
        }

        [Fact]
        public void PasswordFixRequiresAPasswordOfTheDesktopUser()
        {
            // The service runs under its own account; the signed-in user is alice.
            service.Machine.Edit(s => Alice(s)["PasswordRequired"] = false);
            // Kept so the finally block can put the signed-in user back.
            string desktopUser = (string)service.Machine.Wmi("Win32_ComputerSystem")["UserName"];
            // With USERNAME set to SYSTEM, the assertion below still checks the desktop user's
            // account.
            Environment.SetEnvironmentVariable("USERNAME", "SYSTEM");
            try
            {
                service.Ask("COMMAND:PSEN", "COMMAND_PASSING:PSEN,The command completed successfully.");
                Assert.True((bool)Alice(service.Machine.State)["PasswordRequired"]);

                // With no one signed in, net's complaint about the empty name comes back as the failure.
                service.Machine.Edit(s => Machine.Wmi(s, "Win32_ComputerSystem")["UserName"] = JValue.CreateNull());
                service.Ask("COMMAND:PSEN", "COMMAND_FAILING:PSEN,The user name could not be found.");
            }
            finally
            {
                service.Machine.Edit(s => Machine.Wmi(s, "Win32_ComputerSystem")["UserName"] = desktopUser);
                Environment.SetEnvironmentVariable("USERNAME", "alice");
            }
        }

        [Fact]
        public void WakeupPasswordFixWritesTheDomainPolicyOrFails()
        {
            const string power = @"SOFTWARE\Policies\Microsoft\Power\PowerSettings";
            const string wakeup = power + @"\0e796bdb-100d-47d6-a2d5-f7d2daa51f51";
            // Written as 0 first so reading 1 afterwards shows the fix wrote it.
            service.Machine.Reg("HKLM", wakeup, "ACSettingIndex", "dword", 0);
            try
            {
                service.Ask("COMMAND:PRWC", "COMMAND_PASSING:PRWC,PRWC enabled");
                Assert.Equal("1", service.Machine.RegGet("HKLM", wakeup, "ACSettingIndex"));

                // A policy on power settings without the wakeup setting's key.
                service.Machine.RegDelete("HKLM", wakeup);
                service.Ask("COMMAND:PRWC", "COMMAND_FAILING:PRWC,Could not enable PRWC");
            }
            finally
            {
                // Removes the whole power policy tree so later tests see no such policy.
                service.Machine.RegDelete("HKLM", power);
            }
        }

        [Fact]
        public void AutoUpdateFixTurnsTheWindows10PolicyToAutomatic()
        {
            const string au = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
            // The update service's Start value is set to 2 in both update tests.
            service.Machine.Reg("HKLM", @"SYSTEM\CurrentControlSet\services\wuauserv", "Start", "dword", 2);
            service.Machine.Reg("HKLM", au, "AUOptions", "dword", 2);
            service.Ask("COMMAND:AOUE", "COMMAND_PASSING:AOUE,");
            // AUOptions starting at 2 is expected to read 4 afterwards.
            Assert.Equal("4", service.Machine.RegGet("HKLM", au, "AUOptions"));
        }

        [Fact]
        public void AutoUpdateFixOnAServerWritesThePolicyWithOrWithoutItsKey()
        {
            const string au = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
            service.Machine.Reg("HKLM", @"SYSTEM\CurrentControlSet\services\wuauserv", "Start", "dword", 2);
            // ProductType 3 with a Server caption makes the machine report itself as a server; the
            // finally block puts back 1 and the Windows 10 caption.
            service.Machine.Edit(s => { Machine.Wmi(s, "Win32_OperatingSystem")["ProductType"] = 3; Machine.Wmi(s, "Win32_OperatingSystem")["Caption"] = "Microsoft Windows Server 2019 Standard"; });
            try
            {
                // The usual policy key: AUOptions, no NoAutoUpdate.
                service.Machine.RegDelete("HKLM", au);
                service.Machine.Reg("HKLM", au, "AUOptions", "dword", 2);
                service.Ask("COMMAND:AOUE", "COMMAND_PASSING:AOUE,");
                Assert.Equal("4", service.Machine.RegGet("HKLM", au, "AUOptions"));

                // Second case: with the policy key gone, the fix must create it as well as write
                // AUOptions.
                service.Machine.RegDelete("HKLM", au);
                service.Ask("COMMAND:AOUE", "COMMAND_PASSING:AOUE,");
                Assert.Equal("4", service.Machine.RegGet("HKLM", au, "AUOptions"));
            }
            finally
            {
                service.Machine.Edit(s => { Machine.Wmi(s, "Win32_OperatingSystem")["ProductType"] = 1; Machine.Wmi(s, "Win32_OperatingSystem")["Caption"] = "Microsoft Windows 10 Pro"; });
            }
        }

        [Fact]
        public void OnlyTheListedCommandIdsAreValid()
        {
            // Each valid id, its command type and target; every "fix" target must exist as a
            // public static method of Fix taking one string.
            foreach (var (id, type, target) in new[] { ("AOUE", "fix", "Autoupdate"), ("FWEN", "fix", "Firewall"),
                ("PRWC", "fix", "PasswordRequiredFromSleep"), ("PSEN", "fix", "EnablePasswordRequired"), ("DSKE", "check", "") })
            {
                var command = new SanitizeCommand(id);
                Assert.True(command.Valid, id);
                Assert.Equal(type, command.CommandType);
                Assert.Equal(target, command.TargetFunction);
                if (type == "fix") Assert.NotNull(typeof(Fix).GetMethod(target, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null));
            }
            // Lowercase, unknown and null ids are all invalid, and CommandID keeps the id as
            // given, null included.
            foreach (string id in new[] { "fwen", "NOPE", null })
            {
                var command = new SanitizeCommand(id);
                Assert.False(command.Valid, id);
                Assert.Equal(id, command.CommandID);
            }
        }

        [Fact]
        public void AutoUpdateIsDisabledAndEnabledOverThePipe()
        {
            // Same version as installed, so any check ends in NO_UPDATE.
            service.FeedAnswer = ServiceFixture.Installed + " 0";
            service.Send("disable-auto-update:");
            // Polls up to 100 times 100 ms, 10 seconds, for the updater to stop.
            for (int i = 0; i < 100 && Program.MSIUpdater.Running; i++) Thread.Sleep(100);
            Assert.False(Program.MSIUpdater.Running);

            int mark = service.EventMark;
            service.Send("enable-auto-update:");
            // Re-enabling runs a check at once, which gives CHECKING then NO_UPDATE.
            Assert.Equal(new[] { "CHECKING", "NO_UPDATE" }, service.AwaitEvents(mark, 2).Select(e => e[1]));
            Assert.True(Program.MSIUpdater.Running);
        }

        [Fact]
        public void IntervalChangeTakesAtMostFourLeadingDigits()
        {
            service.FeedAnswer = ServiceFixture.Installed + " 0";
            // Private fields read by reflection to see the parsed interval and the timer built
            // from it.
            FieldInfo hours = typeof(AutoUpdater).GetField("updateIntervalHours", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo scheduler = typeof(AutoUpdater).GetField("Scheduler", BindingFlags.NonPublic | BindingFlags.Instance);
            // "90min" keeps its leading digits, 90; "12345" keeps the first four, 1234.
            foreach (var (value, interval) in new[] { ("90min", 90), ("12345", 1234) })
            {
                // A new interval runs a check at once.
                int mark = service.EventMark;
                service.Send("change-AU-interval:" + value);
                service.AwaitEvents(mark, 2);
                Assert.Equal(interval, hours.GetValue(Program.MSIUpdater));
                // The timer gets hours times 3,600,000 ms, capped at int.MaxValue: 90 h is
                // 324,000,000 ms, while 1234 h is 4,442,400,000 ms and is capped to 2,147,483,647.
                Assert.Equal(Math.Min(interval * 3600000d, int.MaxValue), ((System.Timers.Timer)scheduler.GetValue(Program.MSIUpdater)).Interval);
            }
            // "abc" has no digits and "0" is refused, so the 1234 from the last loop stays and no
            // check starts.
            foreach (string value in new[] { "abc", "0" })
            {
                int mark = service.EventMark;
                service.Send("change-AU-interval:" + value);
                Thread.Sleep(300);
                // Waits for the reply to a later message before checking that nothing changed.
                service.Ask("COMMAND:NOPE", "COMMAND_FAILING:NOPE");
                Assert.Equal(1234, hours.GetValue(Program.MSIUpdater));
                Assert.Equal(mark, service.EventMark);
            }
        }

        [Fact]
        public void UpdateCheckFindsNoNewerVersion()
        {
            service.FeedAnswer = ServiceFixture.Installed + " " + Sha512(service.Msi);
            // Marks for pipe text, events and feed requests, all taken before sending.
            int mark = service.PipeMark, events = service.EventMark, requests = service.FeedRequests.Count;
            service.Send("force-start-auto-update:");
            string text = service.Await(mark, "AUTO_UPDATE:NO_UPDATE,");
            Assert.Contains("AUTO_UPDATE:CHECKING,", text);
            Assert.Equal(new[] { "CHECKING", "NO_UPDATE" }, service.AwaitEvents(events, 2).Select(e => e[1]));
            // Exactly one feed request, and its path ends with the installed version 2.0.0.
            Assert.Matches("^/msi/update/[^/]*/2\\.0\\.0$", Assert.Single(service.FeedRequests.Skip(requests)));
        }

        [Fact]
        public void AnUpdateCheckIsNotStartedAgainWhileOneRuns()
        {
            service.FeedAnswer = ServiceFixture.Installed + " 0";
            // A 2-second delay keeps the first check waiting on the feed while the interval
            // changes.
            service.FeedDelay = 2000;
            try
            {
                int mark = service.EventMark, requests = service.FeedRequests.Count;
                service.Send("force-start-auto-update:");
                // A new interval arrives while the first check waits on the feed.
                service.AwaitEvents(mark, 1);
                service.Send("change-AU-interval:5");
                Thread.Sleep(300);
                Assert.Equal(new[] { "CHECKING", "NO_UPDATE" }, service.AwaitEvents(mark, 2).Select(e => e[1]));
                Thread.Sleep(500);
                // Half a second later there are still only those two events and a single feed
                // request, so no second check ran.
                Assert.Equal(2, service.EventMark - mark);
                Assert.Single(service.FeedRequests.Skip(requests));
            }
            finally
            {
                // Reset so later tests get immediate answers.
                service.FeedDelay = 0;
            }
        }

        [Fact]
        public void UpdateWithAWrongChecksumEndsInError()
        {
            // A newer version whose checksum differs from the served bytes' hash.
            service.FeedAnswer = "2.1.0 " + new string('0', 128);
            int mark = service.EventMark, requests = service.FeedRequests.Count;
            service.Send("force-start-auto-update:");
            List<string[]> events = service.AwaitEvents(mark, 5);
            // Five events: the fourth carries the hash error text, and a second ERROR follows it.
            Assert.Equal(new[] { "CHECKING", "UPDATE_AVAILABLE", "DOWNLOADING", "ERROR", "ERROR" }, events.Select(e => e[1]));
            Assert.StartsWith("Hashes did not match", events[3][2]);
            // The last request is the download, so the mismatch is found after fetching the file.
            Assert.Matches("^/msi/download/[^/]*/latest$", service.FeedRequests.Skip(requests).Last());
        }

        /// <summary>The install can't run here (cmd.exe by a drive-letter path), but everything before it does.</summary>
        [Fact]
        public void NewerVersionIsVerifiedBeforeItsInstallIsTried()
        {
            service.FeedAnswer = "2.1.0 " + Sha512(service.Msi);
            // A running desktop app, so the test can check that it is ended before the install is
            // tried.
            Process running = service.Machine.Start(service.Machine.InstallApp(Path.Combine(service.Machine.ProgramFilesX86, "SolsaVik", "SolsaVik.exe")));
            int mark = service.EventMark;
            service.Send("force-start-auto-update:");
            try
            {
                List<string[]> events = service.AwaitEvents(mark, 6);
                Assert.Equal(new[] { "CHECKING", "UPDATE_AVAILABLE", "DOWNLOADING", "INSTALLING", "INSTALLING", "ERROR" }, events.Select(e => e[1]));
                Assert.True(running.HasExited, "the desktop app is ended before the install");
            }
            finally
            {
                // Runs even if assertions fail, so later tests still have a server to talk to.
                service.Reopen();
            }
        }

        [Fact]
        public void UpdateVersionsCompareAsNumbersWithTheBuildNumber()
        {
            // Parts compare as numbers, so 1.10.0 is newer than 1.9.0, though it would sort before
            // it as a string.
            Assert.True(Utils.ParseUpdate("1.10.0 x", "1.9.0", ""));
            Assert.False(Utils.ParseUpdate("1.9.0 x", "1.9.0", ""));
            // A fourth part is compared with the build number: 12 against 11 is newer, 11 against
            // 11 is not, and no fourth part against build 3 is not newer.
            Assert.True(Utils.ParseUpdate("1.9.0.12 x", "1.9.0", "11"));
            Assert.False(Utils.ParseUpdate("1.9.0.11 x", "1.9.0", "11"));
            Assert.False(Utils.ParseUpdate("1.9.0 x", "1.9.0", "3"));
        }

        [Fact]
        public void CommandLineKeepsOnlyKnownNameValueSettingsAndRunsTheCheckNamed()
        {
            // Only StandAloneMode is kept: "Verbose=1" is dropped, and so is "IgnoreService",
            // which has no "=value"; a name never given also reads as "".
            var config = new CLIConfig(new[] { "StandAloneMode=true", "Verbose=1", "IgnoreService", "ExecuteCheck=nope" });
            Assert.Equal("true", config.GetParam("StandAloneMode"));
            Assert.Equal("", config.GetParam("Verbose"));
            Assert.Equal("", config.GetParam("IgnoreService"));
            Assert.Equal("", config.GetParam("AutoUpdateUrl"));

            // As Main runs it (past its LocalSystem check, which Mono can't pass).
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Console output is captured so the printed result line can be compared.
                evtazo.Check.Check.ExecuteCheck(config.GetParam("ExecuteCheck"), true);
            }
            finally
            {
                Console.SetOut(console);
            }
            // An unknown check prints its id upper-cased as failing, with an empty message.
            Assert.Equal("NOPE: Failing. Message: \"\"", output.ToString().Trim());
        }

        private static JObject FirewallService(JObject state)
        {
            // The firewall service's Win32_Service entry in the machine's state.
            return Machine.Wmi(state, "Win32_Service", "mpssvc");
        }

        private static JObject Alice(JObject state)
        {
            // The desktop user's account entry; First throws if that account is missing.
            return (JObject)state["accounts"].First(a => (string)a["Name"] == "alice");
        }

        private static string Sha512(byte[] data)
        {
            // Lowercase hex with no dashes, 128 characters, as the feed answer carries it.
            using (var sha = SHA512.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLower();
        }
    }
}
