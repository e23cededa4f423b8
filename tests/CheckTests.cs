/*
 * Runs the helper program's check and fix commands on a fresh machine and compares what they
 * print, trimmed. Each test adds one registry value, state edit or environment variable at a time
 * and runs the same command again, so a changed answer shows which source has taken over. A
 * trailing " | GP" marks an answer taken from a policy. Fixes are also checked by reading the
 * registry values they write back with RegGet.
 */
using System;
using Xunit;

namespace tests
{
    /// <summary>
    /// The helper program's checks and fixes, through the branches they rest on: each test walks one
    /// check's sources from the lowest priority to the highest, reading what it prints after each step.
    /// </summary>
    public class CheckTests : IDisposable
    {
        private const string ScreensaverUi = @"Control Panel\Desktop";
        private const string ScreensaverPolicy = @"Software\Policies\Microsoft\Windows\Control Panel\Desktop";
        private const string PowerSchemes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
        private const string FirewallProfiles = @"System\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\";
        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after it, so every test
        /// starts from its own Machine and no registry or environment change reaches another test.
        /// </summary>
        private readonly Machine m = new Machine();

        public void Dispose()
        {
            m.Dispose();
        }

        /// <summary>
        /// Returns only standard output, trimmed of surrounding whitespace and line breaks; these
        /// tests check neither the exit code nor standard error.
        /// </summary>
        private string Out(params string[] args)
        {
            return m.Syvatia(args).Out.Trim();
        }

        [Fact]
        public void AvailableUpdatesFallBackToInstalledHotfixesWhenTheAgentFails()
        {
            // While the Windows Update service is not disabled, the agent's search succeeds. Only
            // the first printed line is compared: four fields joined by " -- ".
            Assert.Equal("False -- False -- Critical -- 2023-10 Cumulative Update for Windows 10 Version 22H2 (KB5031356)", Out("available-updates").Split('\n')[0]);

            // Start = 4 is ServiceStartMode.Disabled, which makes the agent's Search throw a
            // COMException. The helper then prints one line per installed hotfix, with its ID
            // where an update's title was.
            m.Reg("HKLM", @"SYSTEM\CurrentControlSet\Services\wuauserv", "Start", "dword", 4);
            Assert.Equal("False -- False -- Security Update -- KB5031356\nFalse -- False -- Update -- KB5030841", Out("available-updates"));
        }

        [Fact]
        public void AutoplayTakesMachinePolicyOverUserPolicyOverTheLocalSetting()
        {
            const string policy = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
            // With no autoplay setting in any source the answer is 0, with no policy marker.
            Assert.Equal("0", Out("check-autoplay"));

            // The user's own setting is the lowest source: DisableAutoplay = 1 makes the answer 1.
            m.Reg("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", "dword", 1);
            Assert.Equal("1", Out("check-autoplay"));

            // A user policy of 145 does not take over: the answer stays the local setting, with no
            // GP marker.
            m.Reg("HKCU", policy, "NoDriveTypeAutoRun", "dword", 145);
            Assert.Equal("1", Out("check-autoplay"));

            m.Reg("HKCU", policy, "NoDriveTypeAutoRun", "dword", 255);
            // A user policy of 255 does take over, giving 1 | GP.
            Assert.Equal("1 | GP", Out("check-autoplay"));

            // A machine policy outranks the user policy whatever its value. The same 145 that was
            // ignored in the user hive now gives 0 | GP, overriding the user's 255.
            m.Reg("HKLM", policy, "NoDriveTypeAutoRun", "dword", 145);
            Assert.Equal("0 | GP", Out("check-autoplay"));

            // Raising the machine policy to 255 brings the answer back to 1 | GP.
            m.Reg("HKLM", policy, "NoDriveTypeAutoRun", "dword", 255);
            Assert.Equal("1 | GP", Out("check-autoplay"));
        }

        [Fact]
        public void FirewallNeedsTheServiceAndTheProfilesOfTheNetwork()
        {
            // Start = 2 is ServiceStartMode.Automatic. With every profile's EnableFirewall at 0,
            // the check still fails despite the service.
            m.Reg("HKLM", @"SYSTEM\CurrentControlSet\Services\mpssvc", "Start", "dword", 2);
            m.Reg("HKLM", FirewallProfiles + "StandardProfile", "EnableFirewall", "dword", 0);
            m.Reg("HKLM", FirewallProfiles + "PublicProfile", "EnableFirewall", "dword", 0);
            m.Reg("HKLM", FirewallProfiles + "DomainProfile", "EnableFirewall", "dword", 0);
            Assert.Equal("0", Out("check-firewall"));

            // Off a domain the public profile alone is enough; the standard and domain profiles
            // are still 0.
            m.Reg("HKLM", FirewallProfiles + "PublicProfile", "EnableFirewall", "dword", 1);
            Assert.Equal("1", Out("check-firewall"));

            m.Reg("HKLM", FirewallProfiles + "StandardProfile", "EnableFirewall", "dword", 1);
            // Once the computer is part of a domain, the domain profile's 0 fails the check, even
            // with the standard and public profiles on.
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["PartOfDomain"] = true);
            Assert.Equal("0", Out("check-firewall"));

            // The variable makes the check skip the domain profile, so the answer returns to 1.
            // m.Env keeps it for the rest of the test.
            m.Env["IGNORE_DOMAIN_PROFILE_CHECK"] = "true";
            Assert.Equal("1", Out("check-firewall"));

            // Stopping the first Win32_Service instance in the state turns the answer to 0,
            // although every needed profile is on and Start is still Automatic.
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_Service"][0]["State"] = "Stopped");
            Assert.Equal("0", Out("check-firewall"));
        }

        [Fact]
        public void FirewallCountsAMissingServiceOrProfileKeyAsDisabled()
        {
            // No Start value has been written for mpssvc yet, so the check fails even with a
            // profile on.
            m.Reg("HKLM", FirewallProfiles + "StandardProfile", "EnableFirewall", "dword", 1);
            Assert.Equal("0", Out("check-firewall"));

            // With the Start value present and the domain profile skipped, the standard profile
            // alone passes. The public profile is never written in this test.
            m.Reg("HKLM", @"SYSTEM\CurrentControlSet\Services\mpssvc", "Start", "dword", 2);
            m.Edit(s => s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["PartOfDomain"] = true);
            m.Env["IGNORE_DOMAIN_PROFILE_CHECK"] = "true";
            Assert.Equal("1", Out("check-firewall"));
        }

        [Fact]
        public void ScreensaverCheckTakesACompletePolicyOverTheUiSetting()
        {
            Assert.Equal("0", Out("check-screensaver"));

            // A timeout without a screensaver executable still reports 0: the UI setting counts
            // only when both values are there.
            m.Reg("HKCU", ScreensaverUi, "ScreenSaveTimeOut", "string", "600");
            Assert.Equal("0", Out("check-screensaver"));

            m.Reg("HKCU", ScreensaverUi, "SCRNSAVE.EXE", "string", "scrnsave.scr");
            // With both UI values present, their timeout, 600, is printed.
            Assert.Equal("600", Out("check-screensaver"));

            // A policy timeout alone is not a complete policy, so the UI value 600 stays in
            // charge.
            m.Reg("HKCU", ScreensaverPolicy, "ScreenSaveTimeOut", "string", "900");
            Assert.Equal("600", Out("check-screensaver"));

            m.Reg("HKCU", ScreensaverPolicy, "SCRNSAVE.EXE", "string", "scrnsave.scr");
            // Once the policy also names an executable it wins: 900 with the GP marker.
            Assert.Equal("900 | GP", Out("check-screensaver"));
        }

        [Fact]
        public void ScreensaverFixWritesThePolicyKeyOrElseTheUiKey()
        {
            // The fix reports 0 while no value exists under the UI key.
            Assert.Equal("0", Out("fix-screensaver"));

            // Any value in the UI key (an empty Wallpaper here) is enough for the fix to succeed.
            // With no timeout variable set, it writes 300.
            m.Reg("HKCU", ScreensaverUi, "Wallpaper", "string", "");
            Assert.Equal("1", Out("fix-screensaver"));
            Assert.Equal("300", m.RegGet("HKCU", ScreensaverUi, "ScreenSaveTimeOut"));

            // Once the policy key holds a value, the fix writes the timeout there instead. It
            // takes the timeout from UTILITY_ST5M_TIMEOUT (600), marks the answer GP and leaves
            // the UI timeout at its earlier 300.
            m.Reg("HKCU", ScreensaverPolicy, "NoDispScrSavPage", "dword", 0);
            m.Env["UTILITY_ST5M_TIMEOUT"] = "600";
            Assert.Equal("1 | GP", Out("fix-screensaver"));
            Assert.Equal("600", m.RegGet("HKCU", ScreensaverPolicy, "ScreenSaveTimeOut"));
            Assert.Equal("300", m.RegGet("HKCU", ScreensaverUi, "ScreenSaveTimeOut"));
        }

        [Fact]
        public void PasswordFromSleepNeedsTheActiveSchemesWakeupPassword()
        {
            const string balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
            const string setting = PowerSchemes + @"\" + balanced + @"\0e796bdb-100d-47d6-a2d5-f7d2daa51f51";
            // With no active power scheme set, the check gives 0.
            Assert.Equal("0", Out("check-password-from-sleep"));

            // ActivePowerScheme names a subkey of PowerSchemes. The check reads ACSettingIndex
            // from the setting subkey under that scheme, and 1 passes.
            m.Reg("HKLM", PowerSchemes, "ActivePowerScheme", "string", balanced);
            m.Reg("HKLM", setting, "ACSettingIndex", "dword", 1);
            Assert.Equal("1", Out("check-password-from-sleep"));

            // Setting the AC index to 0 fails the check again.
            m.Reg("HKLM", setting, "ACSettingIndex", "dword", 0);
            Assert.Equal("0", Out("check-password-from-sleep"));
        }

        [Fact]
        public void PasswordCheckFailsOnlyWhenABlankLogonSucceedsWithNoBadAttempts()
        {
            // The scheme is matched only by subkey name, so "balanced" works here as the GUID did,
            // as long as ActivePowerScheme and the path agree.
            m.Reg("HKLM", PowerSchemes, "ActivePowerScheme", "string", "balanced");
            m.Reg("HKLM", PowerSchemes + @"\balanced\0e796bdb-100d-47d6-a2d5-f7d2daa51f51", "ACSettingIndex", "dword", 1);
            // Here the logged-on user becomes guest and the lockout threshold Never. Without
            // USE_LOGON_USER_API no blank logon is tried, so the wake-up setting alone gives 1.
            m.Edit(s =>
            {
                s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["UserName"] = "DESKTOP-STANDIN\\guest";
                s["net_accounts"]["Lockout threshold"] = "Never";
            });
            Assert.Equal("1", Out("check-password-from-sleep"));

            // With the logon API in use, a blank-password logon for guest succeeds with no bad
            // attempts recorded, so the check fails.
            m.Env["USE_LOGON_USER_API"] = "true";
            Assert.Equal("0", Out("check-password-from-sleep"));

            // Three bad attempts on the second account entry bring the answer back to 1, even with
            // lockout Never.
            m.Edit(s => s["accounts"][1]["BadPasswordCount"] = 3);
            Assert.Equal("1", Out("check-password-from-sleep"));

            // Bad attempts back at 0 but a lockout threshold of 10 also gives 1.
            m.Edit(s =>
            {
                s["accounts"][1]["BadPasswordCount"] = 0;
                s["net_accounts"]["Lockout threshold"] = "10";
            });
            Assert.Equal("1", Out("check-password-from-sleep"));

            // For alice, under the same Never threshold, the answer is 1 too.
            m.Edit(s =>
            {
                s["wmi"]["root\\cimv2"]["Win32_ComputerSystem"][0]["UserName"] = "DESKTOP-STANDIN\\alice";
                s["net_accounts"]["Lockout threshold"] = "Never";
            });
            Assert.Equal("1", Out("check-password-from-sleep"));
        }
    }
}
