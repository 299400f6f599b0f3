/*
 * Integer state code constants for comparing record state values.
 */
namespace ConnectIntegrationHub.WebService.Common
{
    public class StateCodes
    {
        public const int Active                = 0;
    }
}
