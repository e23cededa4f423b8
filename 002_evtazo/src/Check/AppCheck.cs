/*
 * Contract for a check that runs synchronously and returns a CheckResult.
 */
using SolsaVik.Shared;

namespace evtazo.Check
{
    interface AppCheck
    {
        CheckResult Execute();
    }
}
