/*
 * Runs WMI queries against the local machine and returns the results as MOF text. It takes either
 * an explicit scope and query, or a short function name looked up in a fixed table. Both public
 * entry points route through one private helper, echo the result to the console and return it.
 */
using System;
using System.Management;
using System.Collections.Generic;

namespace syvatia
{
    public class WMI
    {
        static string defaultScope = "root\\cimv2";
        static bool hasErrored = false;

        /// <summary>
        /// Maps each function name to a pair: index 0 is the namespace scope, index 1 is the WQL
        /// query.
        /// </summary>
        static Dictionary<string, string[]> WMI_FUNCTIONS = new Dictionary<string, string[]>
        {
            {
                "os",
                new string[]{
                    defaultScope,
                    "SELECT Caption FROM Win32_OperatingSystem"
                }
            },
            {
                "AntiVirus",
                new string[]{
                    "root\\SecurityCenter2",
                    "SELECT * FROM AntiVirusProduct"
                }
            },
            {
                "Firewall",
                new string[]{
                    "root\\SecurityCenter2",
                    "SELECT * FROM FirewallProduct"
                }
            },
            {
                "apps",
                new string[]{
                    defaultScope,
                    "SELECT * FROM Win32_Product"
                }
            },
        };

        /// <summary>
        /// Builds a local management scope and runs the query, concatenating every returned object.
        /// It returns an empty string when there are no results.
        /// </summary>
        static private string WMIInterface(bool QueryByFunction, string WMI_scope, string WMI_query, string WMI_function = "")
        {
            string cliOutput = "";

            // The table values replace the passed scope and query only when QueryByFunction is set
            // and the name exists. An unknown name keeps the empty strings that WMI_function
            // passes in.
            if (QueryByFunction && WMI_function.Length > 0 && WMI_FUNCTIONS.ContainsKey(WMI_function))
            {
                WMI_scope = WMI_FUNCTIONS[WMI_function][0];
                WMI_query = WMI_FUNCTIONS[WMI_function][1];
            }

            try
            {
                // For example, "root\\cimv2" becomes \\localhost\root\cimv2.
                ManagementScope scope = new ManagementScope(@"\\localhost\" + WMI_scope);
                ObjectQuery query = new ObjectQuery(WMI_query);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementBaseObject result in searcher.Get())
                {
                    // Each object's MOF text is followed by a newline.
                    cliOutput += result.GetText(TextFormat.Mof) + "\n";
                }
            }
            catch (Exception e)
            {
                // Errors go to standard error, and whatever output was gathered before the failure
                // is still returned.
                Console.Error.WriteLine(e);
            }
            return cliOutput;
        }

        public static string Query(string scope, string query)
        {
            string queryResult = WMIInterface(false, scope, query);
            Console.WriteLine(queryResult);
            return queryResult;
        }

        public static string WMI_function(string functionName)
        {
            // The empty scope and query are placeholders that the table entry replaces.
            string queryResult = WMIInterface(true, "", "", functionName);
            Console.WriteLine(queryResult);
            return queryResult;
        }

    }
}
