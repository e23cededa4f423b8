/*
 * Runs single commands of the helper program, syvatia.exe, on a fresh machine per test. Each test
 * checks what the command prints, its exit code and standard error, or the files, registry values
 * and WMI state it leaves behind. Each test first seeds what the command reads through m.Reg,
 * m.Edit, m.Env or files under the machine's folders. It then calls m.Syvatia, or uses m.Start and
 * m.StartSyvatia when the command must work beside a running app. Programs the helper launches may
 * finish later than the helper, so WaitFor polls for the log file they write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// One test a command of the helper program, run as the desktop app runs it: syvatia.exe through
    /// the stand-in Windows host, reading what it prints.
    /// </summary>
    public class HelperCommandTests : IDisposable
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// A new test-class instance, and with it a new Machine, is made for each test; Dispose
        /// releases it afterwards.
        /// </summary>
        private readonly Machine m = new Machine();

        public void Dispose()
        {
            m.Dispose();
        }

        private static string[] Lines(string text)
        {
            // Splits on \n, strips a trailing \r and spaces from each line and skips empty lines,
            // so "a \r\n\r\nb" gives ["a", "b"].
            return text.Split('\n').Select(l => l.TrimEnd('\r', ' ')).Where(l => l.Length > 0).ToArray();
        }

        private string Out(params string[] args)
        {
            // Standard output only, trimmed; tests that need the exit code or standard error call
            // m.Syvatia directly.
            return m.Syvatia(args).Out.Trim();
        }

        private static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms, up to seconds × 10 times (200 for the default 20 s), then
            // asserts once more. A condition that became true during the last sleep still passes.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void MainRunsHiddenCommandsOnlyFromTheHiddenTable()
        {
            // cpu runs from the normal table. With --hidden the same command is not found and,
            // like an unknown name, prints nothing.
            Assert.Equal("x64", Out("cpu", "arch"));
            Assert.Equal("", Out("--hidden", "cpu", "arch"));
            Assert.Equal("", Out("no-such-command"));
        }

        [Fact]
        public void InstalledProgramsListsEachUninstallEntryWithADisplayName()
        {
            // Entries are read from the 32-bit view under WOW6432Node, the 64-bit machine key and
            // the user's key, and printed in that order. Patch has no DisplayName and is left out.
            m.Reg("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Editor", "DisplayName", "string", "Contoso Editor");
            m.Reg("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Editor", "Publisher", "string", "Contoso");
            m.Reg("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Editor", "InstallDate", "string", "20240105");
            m.Reg("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tools", "DisplayName", "string", "Fabrikam Tools");
            m.Reg("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tools", "VersionMajor", "dword", 3);
            m.Reg("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Patch", "Publisher", "string", "Contoso");
            m.Reg("HKCU", Uninstall + @"\Notes", "DisplayName", "string", "Notes");
            m.Reg("HKCU", Uninstall + @"\Notes", "DisplayVersion", "string", "1.0");

            // Fields are joined by " ,, ": DisplayName, Publisher, DisplayVersion, InstallDate, a
            // field none of these entries sets, VersionMajor, then one more unset field.
            Assert.Equal(new[]
            {
                "Contoso Editor ,, Contoso ,,  ,, 20240105 ,,  ,,  ,,  ,,",
                "Fabrikam Tools ,,  ,,  ,,  ,,  ,, 3 ,,  ,,",
                "Notes ,,  ,, 1.0 ,,  ,,  ,,  ,,  ,,"
            }, Lines(Out("installed-programs")));
        }

        [Fact]
        public void SetUuidWritesTheConfigOnlyForAGuid()
        {
            string config = Path.Combine(m.C, "ProgramData", "SolsaVik", ".config.json");
            // The config folder is created first, so the test does not depend on set-uuid creating
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(config));

            // A value that is not a GUID writes no config file at all.
            m.Syvatia("set-uuid", "not-a-guid");
            Assert.False(File.Exists(config));

            // A braced GUID is stored as given, braces included, under "uuid".
            m.Syvatia("set-uuid", "{0f8fad5b-d9cb-469f-a165-70867728950e}");
            Assert.Equal("{0f8fad5b-d9cb-469f-a165-70867728950e}", (string)JObject.Parse(File.ReadAllText(config))["uuid"]);
        }

        [Fact]
        public void GetUuidPrefersTheUsersHiveToTheMachine()
        {
            Result none = m.Syvatia("get-uuid");
            // With no uuid in either hive, the command exits with 1 and gives the reason on
            // standard error.
            Assert.Equal(1, none.Code);
            Assert.Equal("UUID is not installed", none.Err.Trim());

            m.Reg("HKLM", @"SOFTWARE\SolsaVik", "uuid", "string", "machine-uuid");
            Assert.Equal("machine-uuid", Out("get-uuid"));

            // update-registry-keys writes its uuid into HKCU, which then wins over the HKLM value.
            m.Syvatia("update-registry-keys", "user-uuid", "production", "1.2.3");
            Assert.Equal("user-uuid", Out("get-uuid"));
        }

        [Fact]
        public void UpdateRegistryKeysCreatesThenRewritesTheAppKey()
        {
            // The first call creates HKCU\Software\SolsaVik; the second overwrites uuid, env and
            // version in place.
            m.Syvatia("update-registry-keys", "u-1", "staging", "1.2.3");
            Assert.Equal("u-1", m.RegGet("HKCU", @"Software\SolsaVik", "uuid"));

            m.Syvatia("update-registry-keys", "u-2", "production", "1.2.4");
            Assert.Equal("u-2", m.RegGet("HKCU", @"Software\SolsaVik", "uuid"));
            Assert.Equal("production", m.RegGet("HKCU", @"Software\SolsaVik", "env"));
            Assert.Equal("1.2.4", m.RegGet("HKCU", @"Software\SolsaVik", "version"));
        }

        [Fact]
        public void ProductSearchPrintsTheDatabase()
        {
            string db = Path.Combine(m.Root, "db.json");
            // A one-entry database. The command's output is parsed as JSON, so it must print the
            // file's content as valid JSON.
            File.WriteAllText(db, "{\"AV\": [{\"name\": \"Defender\"}]}");

            Assert.Equal("Defender", (string)JObject.Parse(Out("product-search", "av", db))["AV"][0]["name"]);
        }

        [Fact]
        public void ListenRunsJsonCommandsFromStdinWhileTheAppRuns()
        {
            // listen works only while the app runs, so the app is started first and given 300 ms
            // before listen starts.
            Process app = m.Start(m.InstallApp(Path.Combine(m.ProgramFilesX86, "CyberSmart", "SolsaVik.exe")));
            Thread.Sleep(300);
            Process listen = m.StartSyvatia("--hidden", "listen");
            // Writes one request and reads one line back: the first line of each reply is True or
            // False, saying whether a command ran.
            Func<string, string> send = (json) =>
            {
                listen.StandardInput.Write(json);
                listen.StandardInput.Flush();
                return Line(listen);
            };

            // A read that is no command (a blank line, no id) is answered as an unknown command.
            Assert.Equal("False", send("\n"));
            // The rest of each reply is read off here, so the next send starts at a fresh reply. A
            // blank read leaves two empty lines, a request without an id leaves its echo, and a
            // known command leaves its echo plus its output.
            Assert.Equal(new[] { "", "" }, new[] { Line(listen), Line(listen) });
            Assert.Equal("False", send("{\"args\": []}"));
            Assert.Equal("{\"args\": []}", Line(listen));
            Assert.Equal("True", send("{\"id\": \"cpu\", \"args\": [\"arch\"]}"));
            Assert.Equal("{\"id\": \"cpu\", \"args\": [\"arch\"]}", Line(listen));
            Assert.Equal("x64", Line(listen));

            // Killing the app must end listen too; the 25 s wait gives it time to do so.
            app.Kill();
            Assert.True(listen.WaitForExit(25000));
        }

        /// <summary>The next line the program prints, failing when none comes.</summary>
        private static string Line(Process p)
        {
            // The read runs as a task, so a silent program fails the test after 20 s instead of
            // blocking it; a timed-out read is left pending.
            Task<string> line = p.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(20000));
            return line.Result;
        }

        [Fact]
        public void ShowNotificationReportsTheBalloonClosedUnclicked()
        {
            // Only the first printed line is compared; 0 is the answer for a balloon closed
            // without a click.
            Assert.Equal("0", Lines(m.Syvatia("--hidden", "show-notification", "Updates", "Your device is protected").Out)[0]);
        }

        [Fact]
        public void SystemProxyPrintsTheUsersProxyServer()
        {
            // The proxy is read from the user's Internet Settings key and printed as stored.
            m.Reg("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "string", "proxy.corp:8080");

            Assert.Equal("proxy.corp:8080", Out("system-proxy"));
        }

        [Fact]
        public void ProcessOwnerNamesTheOwnerOfTheProcess()
        {
            Assert.Equal("alice", Out("process-owner", "explorer.exe"));
            Assert.Equal("SYSTEM", Out("process-owner", "svchost.exe"));
            // An unknown process name prints nothing rather than failing.
            Assert.Equal("", Out("process-owner", "none.exe"));
        }

        [Fact]
        public void IsAdminFollowsTheAccountsGroupsOnAndOffADomain()
        {
            // alice counts as an administrator and guest does not; joining a domain does not
            // change alice's answer.
            Assert.Equal("1", Out("is-admin", "alice"));
            Assert.Equal("0", Out("is-admin", "guest"));

            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["PartOfDomain"] = true);
            Assert.Equal("1", Out("is-admin", "alice"));
        }

        [Fact]
        public void ServiceDetailsPrintsTheAgentServicesStateAndStartup()
        {
            // Printed as State : StartMode for the agent's own service.
            Assert.Equal("Running : Auto", Out("service-details"));

            // The state comes from the fourth Win32_Service instance, but the startup type comes
            // from the registry: Start 3 is ServiceStartMode.Manual.
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_Service"][3]["State"] = "Stopped");
            m.Reg("HKLM", @"SYSTEM\CurrentControlSet\Services\SolsaVik Service", "Start", "dword", 3);
            Assert.Equal("Stopped : Manual", Out("service-details"));
        }

        [Fact]
        public void ServiceStartupTypeFollowsTheRegistry()
        {
            // mpssvc starts out as Auto. Start 4 (Disabled) changes it, and an unknown service
            // prints nothing.
            Assert.Equal("Auto", Out("service-startup-type", "mpssvc"));

            m.Reg("HKLM", @"SYSTEM\CurrentControlSet\Services\mpssvc", "Start", "dword", 4);
            Assert.Equal("Disabled", Out("service-startup-type", "mpssvc"));
            Assert.Equal("", Out("service-startup-type", "nosuchsvc"));
        }

        [Fact]
        public void ImportCaCertsWritesEachCertificateOnce()
        {
            const string cert = "MIIBrjCCARegAwIBAgIBATANBgkqhkiG9w0BAQsFADAdMRswGQYDVQQDDBJTdGFuZC1pbiBUZXN0IFJvb3QwHhcNMjQwMTAxMDAwMDAwWhcNNDQwMTAxMDAwMDAwWjAdMRswGQYDVQQDDBJTdGFuZC1pbiBUZXN0IFJvb3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALCnN1Dhc1eDaCIBb/RRF5PP8EXaVK2pIdkntPIk65A/hS/smqqlE4y7hWsL4xlGKTYKVWe8Vdn4pAzIXlUCcq2t1niLcRbJItO/hZuo0EmrzCDG8XE0xS9jpMDDwRrpvO5LZ+ij+PI1VmscnQm+8WoQKoYmi+DnvobjTwYmLkntAgMBAAEwDQYJKoZIhvcNAQELBQADgYEAfYAGlKtj7+lmI7ZdZPQO17wwjhgGutDqthOfJRcsJ0JDKXyDh/v18TcJH+ypowag808ef3lh+b6dhTw7JqHjvFRCiCd2ldNQwfFv2MgcGcZB0pJ6YLL3lwLDV/g7HG71IbiUSTWehdYUqNEbyjn6Ikxmn/vVZq3zplYESs7qJgM=";
            // The same certificate goes into two Mono stores under the user's profile, AuthRoot
            // and My.
            foreach (string store in new[] { "AuthRoot", "My" })
            {
                string dir = Path.Combine(m.Profile, ".config", ".mono", "certs", store);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, "test.cer"), Convert.FromBase64String(cert));
            }
            string output = Path.Combine(m.Root, "out", "certs.pem");

            m.Syvatia("import-ca-certs", output);

            // Line breaks are removed so the base64 body can be searched whole. Splitting at its
            // first 60 characters gives copies + 1 pieces, and exactly one copy must be present.
            string pem = File.ReadAllText(output).Replace("\r", "").Replace("\n", "");
            Assert.Equal(1, pem.Split(new[] { cert.Substring(0, 60) }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void IdleTimeAsksTheDisplayForTheLastInput()
        {
            // Without the display's answer it would be the whole time since boot; the display
            // started well after that.
            Assert.InRange(int.Parse(Out("idle-time")), 0, Environment.TickCount - 5000);
        }

        [Fact]
        public void PasswordComplexityNeedsAPasswordOrAMinimumLength()
        {
            // With the machine's default user and policy, the check passes.
            Assert.Equal("1", Out("password-complexity"));

            // Switching to guest with a minimum length of 0 fails the check.
            m.Edit(s =>
            {
                s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["UserName"] = "DESKTOP-STANDIN\\guest";
                s["net_accounts"]["Minimum password length"] = "0";
            });
            Assert.Equal("0", Out("password-complexity"));
        }

        [Fact]
        public void PasswordMin8FollowsTheAccountPolicy()
        {
            // The default policy passes, while a minimum of 7 falls one short of 8.
            Assert.Equal("1", Out("password-min-8"));

            m.Edit(s => s["net_accounts"]["Minimum password length"] = "7");
            Assert.Equal("0", Out("password-min-8"));
        }

        [Fact]
        public void CheckUpdateStartsTheUpdaterWithTheChannelsFeed()
        {
            string local = Path.Combine(m.Profile, "AppData", "Local", "SolsaVik");
            // The helper's whole build folder is copied into app-1.2.3-stable under the user's
            // local SolsaVik folder. That copy is what runs, and the 1.2.3 in the feed URL matches
            // the folder's name.
            string app = Path.Combine(local, "app-1.2.3-stable");
            Directory.CreateDirectory(app);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Machine.SyvatiaExe)))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            // The installed Update.exe logs how it was started to Update.exe.log, which is what
            // the assertion reads.
            string updater = m.InstallApp(Path.Combine(local, "Update.exe"));

            // m.Run starts its first argument, the host at stubs/windows, with the rest as
            // arguments, so the copy runs rather than Machine.SyvatiaExe.
            m.Run(Path.Combine(Machine.Stubs, "windows"), Path.Combine(app, "syvatia.exe"), "check-update");

            // The updater is started without waiting, so its log is polled for.
            WaitFor(() => File.Exists(updater + ".log"));
            Assert.Equal("Update.exe --update=https://update.example/update/win32/1.2.3", File.ReadAllText(updater + ".log").Trim());
        }

        [Fact]
        public void MemoryStatsReportsThePhysicalMemory()
        {
            string[] lines = Lines(Out("memory-stats"));
            ulong total = ulong.Parse(lines[0].Split('=')[1]);
            ulong free = ulong.Parse(lines[1].Split('=')[1]);

            Assert.StartsWith("TotalPhysicalMemory=", lines[0]);
            Assert.StartsWith("FreePhysicalMemory=", lines[1]);
            // Free memory must lie between 1 and the total.
            Assert.InRange(free, 1UL, total);
        }

        [Fact]
        public void ReplaceUpdaterMovesTheUpdateOnlyWhenItsHashMatches()
        {
            m.InstallApp(Path.Combine(m.ProgramFilesX86, "CyberSmart", "SolsaVik.exe"));
            // Path.GetDirectoryName splits at '/' only under Mono, so the app's resources folder
            // is looked for beside Program Files (x86) here.
            string windows = Path.Combine(m.C, "resources", "build", "windows");
            Directory.CreateDirectory(windows);
            // The update sits beside the updater. Its SHA-256, as uppercase hex without dashes, is
            // what the command compares.
            string update = Path.Combine(windows, "SolsaVik Updater.exe.update");
            File.WriteAllText(update, "new updater");
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(update))).Replace("-", "");

            // A hash with its first byte set to 00 prints nothing and leaves the update in place.
            Assert.Equal("", Out("replace-updater", "00" + hash.Substring(2)));
            Assert.True(File.Exists(update));
            // The old updater is written only now, for the move to replace.
            File.WriteAllText(Path.Combine(windows, "SolsaVik Updater.exe"), "old updater");

            // The matching hash moves the update over it and prints "file moved".
            Assert.Equal("file moved", Out("replace-updater", hash));
            Assert.Equal("new updater", File.ReadAllText(Path.Combine(windows, "SolsaVik Updater.exe")));
        }

        [Fact]
        public void RestartAppStartsTheAppOnceItsLockFileExists()
        {
            string cyberSmart = Path.Combine(m.ProgramFilesX86, "CyberSmart");
            string app = m.InstallApp(Path.Combine(cyberSmart, "SolsaVik.exe"));
            // restart-app looks for resources\.update\restart.lock beside the app, so the lock is
            // created beforehand.
            Directory.CreateDirectory(Path.Combine(cyberSmart, "resources", ".update"));
            File.WriteAllText(Path.Combine(cyberSmart, "resources", ".update", "restart.lock"), "");

            m.Syvatia("--hidden", "restart-app");

            // The app starts in the background, so its log is polled for; the log names the
            // executable that was started.
            WaitFor(() => File.Exists(app + ".log"));
            Assert.Equal("SolsaVik.exe", File.ReadAllText(app + ".log").Trim());
        }

        [Fact]
        public void CreateShortcutsLinksTheDesktopAndStartMenuToTheTarget()
        {
            string target = @"C:\Users\alice\AppData\Local\SolsaVik\SolsaVik.exe";
            // DESKTOP_SHORTCUT asks for a desktop link as well, and squirrel_target is the path
            // each link points to.
            m.Env["DESKTOP_SHORTCUT"] = "true";
            m.Env["squirrel_target"] = target;
            // The Start Menu link is written to Programs under the working directory, so a scratch
            // folder with that subfolder is used.
            m.WorkingDirectory = Directory.CreateDirectory(Path.Combine(m.Root, "start")).FullName;
            Directory.CreateDirectory(Path.Combine(m.WorkingDirectory, "Programs"));

            m.Syvatia("create-shortcuts");

            // These links are text files holding a Path= line with the target.
            Assert.Contains("Path=" + target, File.ReadAllLines(Path.Combine(m.Profile, "Desktop", "SolsaVik.lnk")));
            Assert.Contains("Path=" + target, File.ReadAllLines(Path.Combine(m.WorkingDirectory, "Programs", "SolsaVik.lnk")));
            Assert.DoesNotContain("Could not create shorcut", m.Log);
        }

        [Fact]
        public void UninstallAppEndsTheAppAndHandsOverToItsProxyCopy()
        {
            // The app is running and a desktop link exists before the uninstall.
            Process app = m.Start(m.InstallApp(Path.Combine(m.ProgramFilesX86, "CyberSmart", "SolsaVik.exe")));
            string link = Path.Combine(m.Profile, "Desktop", "SolsaVik.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllText(link, "");

            m.Syvatia("uninstall-app");

            // Uninstalling must end the app within 5 s, remove the desktop link and leave the
            // uninstaller copy in the user's Temp folder.
            Assert.True(app.WaitForExit(5000));
            Assert.False(File.Exists(link));
            Assert.True(File.Exists(Path.Combine(m.Profile, "AppData", "Local", "Temp", "SolsaVik Uninstaller.exe")));
        }

        [Fact]
        public void DefaultAvNeedsDefenderRunningWithRealTimeProtection()
        {
            const string rtp = @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection";
            // With real-time monitoring on and Defender's service running, the answer is 1;
            // turning monitoring off gives 0.
            m.Reg("HKLM", rtp, "DisableRealtimeMonitoring", "dword", 0);
            Assert.Equal("1", Out("default-av"));

            m.Reg("HKLM", rtp, "DisableRealtimeMonitoring", "dword", 1);
            Assert.Equal("0", Out("default-av"));

            m.Reg("HKLM", rtp, "DisableRealtimeMonitoring", "dword", 0);
            // Stopping the third Win32_Service instance gives 0 again, even with monitoring back
            // on.
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_Service"][2]["State"] = "Stopped");
            Assert.Equal("0", Out("default-av"));
        }

        [Fact]
        public void UpgradeServiceStartsTheServiceAgainWhenTheCopyFails()
        {
            string update = Path.Combine(m.ProgramFilesX86, "CyberSmart", "resources", ".update", "SolsaVikService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            File.WriteAllText(update, "new service");
            // A folder in the executable's place: every copy attempt fails.
            Directory.CreateDirectory(Path.Combine(m.C, "ProgramData", "SolsaVik", "SolsaVikService.exe", "in-use"));
            // The command runs from Program Files (x86), where the update above lies under
            // CyberSmart.
            m.WorkingDirectory = m.ProgramFilesX86;

            m.Syvatia("upgrade-service", "--elevated");

            // After the failed copy, the agent's service must be running again, read back from its
            // WMI instance.
            Assert.Equal("Running", (string)m.Wmi("Win32_Service", "SolsaVik Service")["State"]);
        }

        [Fact]
        public void ApiHandshakeRepliesWithTheErrorWhenTheApiCannotBeReached()
        {
            // The API's hosts are names on the internet: a proxy on a closed local port keeps the
            // request on this machine.
            m.Env["http_proxy"] = "http://127.0.0.1:9";

            // Without a connection the reply is still JSON, with status 0 and the network error's
            // text.
            JObject reply = JObject.Parse(Out("api-handshake", "production", "/v1/handshake", "{\"uuid\": \"u-1\"}"));
            Assert.Equal(0, (int)reply["status"]);
            Assert.Contains("ConnectFailure", (string)reply["error"]);
            // An environment name the command does not know prints nothing.
            Assert.Equal("", Out("api-handshake", "nowhere", "/v1/handshake", "{}"));
        }

        [Fact]
        public void WmiQueryPrintsTheInstancesAsMof()
        {
            string mof = Out("wmi-query", "root\\cimv2", "SELECT HotFixID FROM Win32_QuickFixEngineering WHERE HotFixID = 'KB5030841'");

            // Each MOF line is trimmed, so indentation is not compared; only the selected property
            // appears.
            Assert.Equal(new[] { "instance of Win32_QuickFixEngineering", "{", "HotFixID = \"KB5030841\";", "};" }, Lines(mof).Select(l => l.Trim()));
        }

        [Fact]
        public void WmiFunctionRunsItsNamedQuery()
        {
            // os is a named query whose MOF output includes the system's Caption.
            Assert.Contains("Caption = \"Microsoft Windows 10 Pro\";", Out("wmi-function", "os"));
        }

        [Fact]
        public void WifiProfileReportsTheConnectedProfileOfAnAdapterNamedWifi()
        {
            JObject none = JObject.Parse(Out("wifi-profile"));
            // No adapter here is named Wi-Fi, so Connected is false.
            Assert.False((bool)none["Connected"]);

            // Network adapters are this machine's own: a network namespace gives it one named Wi-Fi.
            const string wifi = "mount -t sysfs none /sys && ip link add Wi-Fi type veth peer name p0 && ip link set Wi-Fi up && ip link set p0 up && exec \"$0\" \"$@\"";
            // unshare -r maps the user to root in a new user namespace, -n gives a new network
            // namespace and -m a private mount namespace. There sysfs is mounted afresh so /sys
            // shows that namespace's links, and a veth pair supplies an adapter named Wi-Fi. exec
            // "$0" "$@" then runs the stubs/windows host with the helper and wifi-profile.
            Result r = m.Run("unshare", "-r", "-n", "-m", "sh", "-c", wifi, Path.Combine(Machine.Stubs, "windows"), Machine.SyvatiaExe, "wifi-profile");
            Assert.Equal("{\"AdapterType\":\"Ethernet\",\"Connected\":true,\"Name\":\"HomeNet\",\"Security\":\"WPA2_Personal\"}", r.Out.Trim());
        }

        [Fact]
        public void PinEnabledLooksForTheUsersSidAmongPinCredentials()
        {
            const string credentials = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\NgcPin\Credentials";
            // With no PIN credentials, the command prints nothing.
            Assert.Equal("", Out("pin-enabled"));

            // A credentials subkey for the SID shown turns the output to 0.
            m.Reg("HKLM", credentials + @"\S-1-5-21-1-2-3-1002", "Present", "dword", 1);
            Assert.Equal("0", Out("pin-enabled"));

            // A Windows 7 caption makes the command refuse: exit code 1 and the message on
            // standard error.
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_OperatingSystem"][0]["Caption"] = "Microsoft Windows 7 Professional");
            Result old = m.Syvatia("pin-enabled");
            Assert.Equal(1, old.Code);
            Assert.Equal("Incompatible OS", old.Err.Trim());
        }

        [Fact]
        public void RegistrySetWritesTheUsersValueOfTheGivenType()
        {
            // The value is written under HKCU; a REG_DWORD given as decimal text reads back as
            // 300.
            Assert.Equal("1", Out("registry-set", @"Software\SolsaVik\Test", "Mode", "REG_DWORD", "300"));
            Assert.Equal("300", m.RegGet("HKCU", @"Software\SolsaVik\Test", "Mode"));
            // REG_BINARY takes hex text, which reads back unchanged.
            Assert.Equal("1", Out("registry-set", @"Software\SolsaVik\Test", "Key", "REG_BINARY", "01ff"));
            Assert.Equal("01ff", m.RegGet("HKCU", @"Software\SolsaVik\Test", "Key"));
            // For REG_MULTI_SZ, the literal backslash-zero in the argument separates the strings,
            // which RegGet returns joined by \n.
            Assert.Equal("1", Out("registry-set", @"Software\SolsaVik\Test", "Hosts", "REG_MULTI_SZ", @"a\0b"));
            Assert.Equal("a\nb", m.RegGet("HKCU", @"Software\SolsaVik\Test", "Hosts"));

            // A DWORD that is not a number prints nothing on standard output and 0 on standard
            // error.
            Result bad = m.Syvatia("registry-set", @"Software\SolsaVik\Test", "Mode", "REG_DWORD", "many");
            Assert.Equal("", bad.Out);
            Assert.Equal("0", bad.Err.Trim());
        }

        [Fact]
        public void RegistryQueryPrintsTheValueInItsKindsFormat()
        {
            m.Reg("HKLM", @"SOFTWARE\SolsaVik", "Flags", "dword", 255);
            m.Reg("HKLM", @"SOFTWARE\SolsaVik", "env", "string", "production");

            // By default a DWORD prints as lowercase hex with 0x: 255 gives 0xff.
            Assert.Equal("0xff", Out("registry-query", "HKLM", @"SOFTWARE\SolsaVik", "Flags"));
            // The long hive name and a path in double quotes are accepted as well.
            Assert.Equal("production", Out("registry-query", "HKEY_LOCAL_MACHINE", "\"SOFTWARE\\SolsaVik\"", "env"));
            m.Env["REGISTRY_OUTPUT_TYPE"] = "string";
            // REGISTRY_OUTPUT_TYPE=string prints the DWORD in decimal; m.Env keeps it for the
            // calls below.
            Assert.Equal("255", Out("registry-query", "HKLM", @"SOFTWARE\SolsaVik", "Flags"));
            m.Env["CHECK_FOR_EXISTENCE"] = "true";
            // CHECK_FOR_EXISTENCE prints 1 for a present value instead of the value itself.
            Assert.Equal("1", Out("registry-query", "HKLM", @"SOFTWARE\SolsaVik", "Flags"));
            // A missing value is reported on standard error, with both variables still set.
            Assert.StartsWith("Unable to find", m.Syvatia("registry-query", "HKLM", @"SOFTWARE\SolsaVik", "Missing").Err);
        }
    }
}
