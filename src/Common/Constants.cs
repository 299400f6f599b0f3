/*
 * Shared string constants: placeholder values, an XML tag and a file name.
 */
namespace ConnectIntegrationHub.WebService.Common
{
    public class Constants
    {
        public const string Unknown                        = "Unknown";
        public const string Local                          = "Local";

        /// <summary>
        /// Holds the full opening tag, angle brackets included.
        /// </summary>
        public const string EntityMaps_Xml_Tag = "<EntityMaps>";

        public const string customizations_Xml_Filename = "customizations.xml";
    }
}
