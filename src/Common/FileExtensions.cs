/*
 * File extension constants, each including its leading dot.
 */
namespace ConnectIntegrationHub.WebService.Common
{
    public class FileExtensions
    {
        public const string ZipFile   = ".zip";
        public const string XmlFile   = ".xml";
    }
}
