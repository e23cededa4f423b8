/*
 * Decides whether AutoPlay is turned off by reading registry values through the injected registry
 * and user APIs. The policy check reads the local-machine policy first and consults the
 * current-user policy only when no machine value exists. Current-user reads are skipped for the
 * system user. The local-settings check reads a per-user value and falls back to the SID-based
 * setting when that read throws.
 */
namespace syvatia.check.apdi
{
    using System;

    using syvatia.api.registry;
    using syvatia.api.user;

    public class AutoPlayService : IAutoPlayService
    {
        private readonly IRegistryAPI registry;

        private readonly IUserAPI user;

        public AutoPlayService(IRegistryAPI registry, IUserAPI user)
        {
            this.registry = registry;
            this.user = user;
        }

        private string GetAutoPlayLMPolicyValue()
        {
            return registry.GetLMValue(
                    (string)Program.RegistryPath.autoplay.machine_config_policy.path,
                    (string)Program.RegistryPath.autoplay.machine_config_policy.name
            );
        }

        /// <summary>
        /// Returns null for the system user, which callers treat the same as an absent value.
        /// </summary>
        private string GetAutoPlayCUPolicyValue()
        {
            if (user.IsSystemUser())
            {
                return null;
            }

            return registry.GetCUValue(
                    (string)Program.RegistryPath.autoplay.user_config_policy.path,
                    (string)Program.RegistryPath.autoplay.user_config_policy.name
            );
        }

        private string GetAutoPlayCUValue()
        {
            if (user.IsSystemUser())
            {
                return null;
            }

            return registry.GetCUValue(
                    (string)Program.RegistryPath.autoplay.user_local.path,
                    (string)Program.RegistryPath.autoplay.user_local.name
            );
        }

        public bool IsSIDAutoplaySettingEnabled()
        {
            return Util.IsSIDAutoplaySettingEnabled();
        }

        public bool IsAPDisabledByPolicy()
        {
            try
            {
                // Machine policy (first priority)
                string machine = GetAutoPlayLMPolicyValue();
                if (machine != null)
                {
                    int intConfig = int.Parse(machine);
                    // A present machine value decides the result alone, so user policy is never
                    // read. A value at or above the threshold gives true, one below gives false,
                    // and non-numeric text makes int.Parse throw.
                    return intConfig >= (int)Program.RegistryPath.autoplay.machine_config_policy.value;
                }

                // User policy (second priority)
                string userPolicy = GetAutoPlayCUPolicyValue();
                if (userPolicy != null)
                {
                    int intConfig = int.Parse(userPolicy);
                    // A user value below the threshold does not return false; it falls through to
                    // the exception below.
                    if (intConfig >= (int)Program.RegistryPath.autoplay.user_config_policy.value)
                    {
                        return true;
                    }
                }

                // Reached when neither policy disables AutoPlay, so callers must catch this
                // exception rather than expect false.
                throw new NotDefinedAutoPlayPolicy("Not defined policy for autoplay");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool IsAPDisabledByLocalSettings()
        {
            try
            {
                string value = GetAutoPlayCUValue();

                // Only the exact string "1" counts as disabled; null (missing value or system
                // user) gives false.
                return value != null && value == "1";
            }
            catch (Exception)
            {
                // Any failure while reading falls back to the SID-based setting instead of
                // propagating.
                return IsSIDAutoplaySettingEnabled();
            }
        }
    }
}
