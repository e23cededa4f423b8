using System;

namespace syvatia.api.user
{
    public interface IUserAPI
    {
        bool IsSystemUser();
    }

    public class UserAPI : IUserAPI
    {
        /// <summary>
        /// True when running as the SYSTEM account, which has no user hive of its own.
        /// </summary>
        public bool IsSystemUser()
        {
            return Environment.UserName.ToLowerInvariant() == "system";
        }
    }
}
