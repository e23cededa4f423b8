/*
 * Maps each command-line verb to a lambda that picks its positional arguments out of a string
 * array and calls the handler. Hidden holds three of the same delegate instances taken from
 * Available, not copies. Only handlers wrapped in Print have their results written to the console;
 * other results are discarded.
 */
using System;
using System.Collections.Generic;

namespace syvatia
{
    /// <summary>
    /// The command table Program.Main dispatches through: command name → what it runs. Arguments are
    /// handed on in the method's parameter order; a returned value is printed ("1"/"0" for a bool).
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Because of params, the delegate can be called with a ready string[], such as the
        /// remaining command-line words, or with loose strings.
        /// </summary>
        public delegate void ParamsFunc<T>(params T[] args);

        /// <summary>
        /// Keys use the default case-sensitive comparer, so "CPU" is not found. Each lambda reads
        /// only the indexes it uses: extra arguments are ignored, and too few make args[n] throw
        /// IndexOutOfRangeException when the entry runs. For example, registry-set needs four
        /// arguments. uninstall-app and upgrade-service pass the whole array on.
        /// </summary>
        public static Dictionary<string, ParamsFunc<string>> Available = new Dictionary<string, ParamsFunc<string>>()
        {
            { "installed-programs", args => Program.getUninstalledPrograms() },
            { "set-uuid", args => Program.ManuallySetUUID(args[0]) },
            { "create-shortcuts", args => Program.CreateShortcuts() },
            { "available-updates", args => Program.getAvailableUpdates() },
            { "service-startup-type", args => Program.checkServiceStartupType(args[0]) },
            { "update-registry-keys", args => Program.UpdateRegistryKeys(args[0], args[1], args[2]) },
            { "get-uuid", args => Program.getUUID() },
            { "product-search", args => RegistryProductSearch.Search(args[0], args[1]) },
            { "listen", args => Program.StartKeepAliveThread() },
            { "show-notification", args => Util.ShowNotification(args[0], args[1]) },
            { "cpu", args => Print(Util.getCPU(args[0])) },
            { "system-proxy", args => Util.QuerySystemProxy() },
            { "process-owner", args => Print(Util.GetProcessOwner(args[0])) },
            { "is-admin", args => Print(Util.IsAdministrator(args[0])) },
            { "service-details", args => Util.GetServiceDetails() },
            { "import-ca-certs", args => Util.ImportCACerts(args[0]) },
            { "idle-time", args => Print(Util.GetIdleTime()) },
            { "password-complexity", args => Util.passwordComplexityPolicyApplied() },
            { "check-update", args => Util.checkElectronUpdate() },
            { "memory-stats", args => Util.MemoryStats() },
            { "replace-updater", args => Util.ReplaceUpdater(args[0]) },
            { "restart-app", args => Util.RestartElectronApp() },
            { "uninstall-app", args => Util.UninstallApp(args) },
            { "default-av", args => Print(Util.CheckDefaultAV()) },
            { "upgrade-service", args => Util.StartStandAloneCSServiceUpgrade(args) },
            { "remove-user-permissions", args => Print(Util.RemoveUserGroupPermissions()) },
            { "check-autoplay", args => Check.CheckAutoPlay() },
            { "check-firewall", args => Check.CheckFirewall() },
            { "check-password-from-sleep", args => Check.CheckIfPasswordRequiredFromSleep() },
            { "check-screensaver", args => Check.CheckScreenSaverTimeout() },
            { "fix-screensaver", args => Fix.FixScreenSaverTimeout() },
            { "registry-query", args => Registry_Util.RegistryQuery(args[0], args[1], args[2]) },
            { "registry-set", args => Registry_Util.Registry_HKCU(args[0], args[1], args[2], args[3]) },
            { "api-handshake", args => API.Handshake(args[0], args[1], args[2]) },
            { "wmi-query", args => WMI.Query(args[0], args[1]) },
            { "wmi-function", args => WMI.WMI_function(args[0]) },
            { "wifi-profile", args => Print(WIFI.GetWirelessProfile()) },
            { "pin-enabled", args => Detect_password.isPasswordPINEnabled(true) },
            { "password-min-8", args => Print(Detect_password.isGreaterThan8Chars()) }
        };

        /// <summary>
        /// The commands that run in the background (Program.Main with --hidden).
        /// </summary>
        public static Dictionary<string, ParamsFunc<string>> Hidden = new Dictionary<string, ParamsFunc<string>>()
        {
            { "show-notification", Available["show-notification"] },
            { "restart-app", Available["restart-app"] },
            { "listen", Available["listen"] }
        };

        /// <summary>
        /// Overload resolution picks this one when the argument's static type is bool, so true
        /// prints "1" and false prints "0".
        /// </summary>
        private static void Print(bool result)
        {
            Console.WriteLine(result ? "1" : "0");
        }

        /// <summary>
        /// Any other value is written through its ToString. A null value writes an empty line.
        /// </summary>
        private static void Print(object result)
        {
            Console.WriteLine(result);
        }
    }
}
