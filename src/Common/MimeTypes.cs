/*
 * MIME type strings for plain text and zip content.
 */
namespace ConnectIntegrationHub.WebService.Common
{
    public class MimeTypes
    {
        public const string Text    = "text/plain";
        public const string Zip    = "application/zip";
    }
}
