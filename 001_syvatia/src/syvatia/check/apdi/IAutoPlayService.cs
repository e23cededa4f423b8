/*
 * Contract for three AutoPlay queries, each answering with a bool.
 */
namespace syvatia.check.apdi
{
    public interface IAutoPlayService
    {
        bool IsAPDisabledByPolicy();
        bool IsAPDisabledByLocalSettings();
        bool IsSIDAutoplaySettingEnabled();
    }
}
