using System;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

using ICSharpCode.SharpZipLib.Zip;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectIntegrationHub.WebService.Tests
{
    // The web service as service.sh starts it, and the stand-in orgs that it shares with the tests
    public static class Host
    {
        /// <summary>
        /// Sent as the User-Agent of every post. The deployment tests expect each log to record
        /// this value.
        /// </summary>
        public const string UserAgent = "ConnectIntegrationHub.WebService.Tests";

        public static string ConfigurationOrganizationUri
        {
            get
            {
                // Single throws unless exactly one add element anywhere in the file has the key
                // CRMOrganizationUri.
                return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config")).Descendants("add")
                                .Single(setting => (string)setting.Attribute("key") == "CRMOrganizationUri")
                                .Attribute("value").Value;
            }
        }

        public static IOrganizationService organization(string organizationUri)
        {
            return new OrganizationServiceProxy(new Uri(organizationUri), null, null, null);
        }

        public static Guid create(this IOrganizationService service, string entityName, params object[] attributes)
        {
            Entity entity = new Entity(entityName);

            // Attributes come as name, value pairs. An odd count throws IndexOutOfRangeException,
            // and a name that is not a string throws InvalidCastException.
            for (int index = 0; index < attributes.Length; index += 2)
            {
                entity.Attributes.Add((string)attributes[index], attributes[index + 1]);
            }
            return service.Create(entity);
        }

        public static byte[] zip(params string[] namesAndTexts)
        {
            MemoryStream stream = new MemoryStream();

            // Disposing the ZipOutputStream writes the zip's central directory and closes the
            // MemoryStream. ToArray still works on a closed MemoryStream, so it is called after
            // the using block.
            using (ZipOutputStream zipStream = new ZipOutputStream(stream))
            {
                for (int index = 0; index < namesAndTexts.Length; index += 2)
                {
                    zipStream.PutNextEntry(new ZipEntry(namesAndTexts[index]));
                    byte[] text = Encoding.UTF8.GetBytes(namesAndTexts[index + 1]);
                    zipStream.Write(text, 0, text.Length);
                }
            }
            return stream.ToArray();
        }

        public static XDocument post(string method, NameValueCollection fields)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                // The URL is WEBSERVICE_URL, then "/", then the operation name. UploadValues posts
                // the fields form-encoded and throws WebException when the answer has an error
                // status.
                string answer = client.Encoding.GetString(client.UploadValues(Environment.GetEnvironmentVariable("WEBSERVICE_URL") + "/" + method, fields));

                // An empty body becomes null. Any other body must be XML, or Parse throws.
                return answer.Length > 0 ? XDocument.Parse(answer) : null;
            }
        }
    }
}
