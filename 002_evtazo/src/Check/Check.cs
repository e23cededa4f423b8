using System;
using System.ServiceProcess;
using evtazo.models;

namespace evtazo.Check
{
    /// <summary>
    /// Runs a named check and reports the outcome, either to the console or over IPC.
    /// </summary>
    public class Check
    {
        private static void Success(string commandID, string result)
        {
            Program.IPC.SendEvent(KnownEvents.COMMAND_PASSING, $"{commandID},{result}");
        }

        private static void Fail(string commandID, string result)
        {
            Program.IPC.SendEvent(KnownEvents.COMMAND_FAILING, $"{commandID},{result}");
        }

        public static void ExecuteCheck(string commandID = "", bool asConsoleApp = false)
        {
            // Command ids are matched without regard to case, so "dske" runs the DSKE check.
            commandID = commandID.ToUpperInvariant();
            CheckResult result = null;


            if (commandID == "DSKE")
            {
                result = new DSKE().Execute();
            }

            // An unknown command leaves result null and is reported as failing with an empty
            // message.
            if (result != null && result.passing)
            {
                if (asConsoleApp)
                {
                    Console.WriteLine($"{commandID}: Passing. Message:{result.altMessage}");
                }
                else
                {
                    Success(commandID, result.altMessage);
                }
            }
            else
            {
                if (asConsoleApp)
                {
                    Console.WriteLine($"{commandID}: Failing. Message: \"{result?.altMessage}\"");
                }
                else
                {
                    Fail(commandID, result?.altMessage);
                }
            }

        }


    }
}
