using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;

using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace ConnectIntegrationHub.WebService.Tests
{
    public class DeploymentSynchronizationTests
    {
        /// <summary>
        /// Every message attribute of a synchronization is set to its own name, so a log's name
        /// shows which message the service used. The service adds " - " and the solution or entity
        /// name, as in "solutionexportstarted - A".
        /// </summary>
        private static readonly string[] Messages =
        {
            "deploymentstarted", "deploymentcompleted", "solutionexportstarted", "solutionexportcompleted",
            "solutionimportstarted", "solutionimportcompleted", "dataclearstarted", "dataclearcompleted",
            "datacopystarted", "datacopycompleted", "sitemapstarted", "sitemapcompleted"
        };

        /// <summary>
        /// One configuration org serves every test, so reads from it must filter by synchronization
        /// id or use names unique to a test.
        /// </summary>
        private readonly IOrganizationService configuration = Host.organization(Host.ConfigurationOrganizationUri);
        private readonly string sourceUri = "http://source" + Guid.NewGuid().ToString("N") + ".local";
        private readonly string destinationUri = "http://destination" + Guid.NewGuid().ToString("N") + ".local";
        /// <summary>
        /// A minimal solution zip with a manifest that names A, plus a customizations.xml. The site
        /// map test expects the site map to be inserted between its Entities and EntityMaps
        /// elements.
        /// </summary>
        private readonly byte[] solutionA = Host.zip(
            "solution.xml", "<ImportExportXml><SolutionManifest><UniqueName>A</UniqueName></SolutionManifest></ImportExportXml>",
            "customizations.xml", "<ImportExportXml><Entities></Entities><EntityMaps></EntityMaps></ImportExportXml>");

        private IOrganizationService source { get { return Host.organization(sourceUri); } }
        private IOrganizationService destination { get { return Host.organization(destinationUri); } }

        /// <summary>
        /// Reads every record of the entity with all columns, with no filter and no paging.
        /// </summary>
        private static Entity[] records(IOrganizationService service, string entityName)
        {
            QueryExpression query = new QueryExpression(entityName);
            query.ColumnSet.AllColumns = true;
            return service.RetrieveMultiple(query).Entities.ToArray();
        }

        // Only an online configuration has an application id
        private Guid configurationRecord(string organizationUri, int installationType)
        {
            Guid id = configuration.create("solnerel_deploymentconfiguration", "solnerel_name", organizationUri,
                "solnerel_installationtype", new OptionSetValue(installationType), "solnerel_organizationuri", organizationUri,
                "solnerel_username", "user", "solnerel_password", "password");

            if (installationType == 2)
            {
                configuration.Update(new Entity("solnerel_deploymentconfiguration") { Id = id, Attributes = { { "solnerel_applicationid", Guid.NewGuid().ToString() } } });
            }
            return id;
        }

        // A synchronization from the source to the (online) destination, with each message its own name
        private Guid synchronization(params object[] attributes)
        {
            Entity synchronization = new Entity("solnerel_deploymentsynchronization");
            synchronization.Attributes.Add("solnerel_sourcedeploymentconfigurationid", new EntityReference("solnerel_deploymentconfiguration", configurationRecord(sourceUri, 1)));
            synchronization.Attributes.Add("solnerel_destinationdeploymentconfiguratid", new EntityReference("solnerel_deploymentconfiguration", configurationRecord(destinationUri, 2)));
            synchronization.Attributes.Add("solnerel_prefixes", "new_");
            foreach (string message in Messages)
            {
                synchronization.Attributes.Add("solnerel_" + message + "message", message);
            }
            // Extra attributes come as name, value pairs and are added after the defaults. An odd
            // count makes attributes[index + 1] throw IndexOutOfRangeException.
            for (int index = 0; index < attributes.Length; index += 2)
            {
                synchronization.Attributes.Add((string)attributes[index], attributes[index + 1]);
            }
            return configuration.Create(synchronization);
        }

        private static void post(Guid synchronizationId)
        {
            // Host.post throws WebException when the service answers with an error status, and
            // aFailedCopyIsNotReportedAsCompleted relies on this.
            Host.post("processDeploymentSynchronization", new NameValueCollection { { "deploymentSynchronizationId", synchronizationId.ToString() } });
        }

        // The logs of the synchronization, kept in the org that holds it
        private Entity[] logs(Guid synchronizationId)
        {
            // The logs of every test sit in the shared org. They are matched on the lookup back to
            // the synchronization and sorted by solnerel_order, so the result does not depend on
            // retrieval order.
            return records(configuration, "solnerel_deploymentsynchronizationlog")
                       .Where(log => ((EntityReference)log.Attributes["solnerel_developmentsynchronizationid"]).Id == synchronizationId)
                       .OrderBy(log => (int)log.Attributes["solnerel_order"]).ToArray();
        }

        private Entity[] process(Guid synchronizationId)
        {
            // The post waits for the service's answer, so the logs are read only after the service
            // has answered.
            post(synchronizationId);
            return logs(synchronizationId);
        }

        [Fact]
        public void deploysTheSolutionsAndCopiesTheEntities()
        {
            // Puts solution A into the source so it can be exported. "Missing" in the solution
            // list is never imported, so its export must produce an error log.
            source.Execute(new ImportSolutionRequest { CustomizationFile = solutionA });
            // solnerel_clear set to true turns on the clear step, and this is the only test whose
            // expected logs include it.
            Guid synchronizationId = synchronization("solnerel_order", 1, "solnerel_solutions", "A,Missing", "solnerel_clear", true);
            EntityReference synchronizationReference = new EntityReference("solnerel_deploymentsynchronization", synchronizationId);
            // new_thing has order 1 and action 1, with new_secret excluded. new_other has order 2
            // and action 2, which the assertions treat as an update of records already in the
            // destination.
            configuration.create("solnerel_deploymententity", "solnerel_order", 1, "solnerel_deploymentsynchronizationid", synchronizationReference,
                "solnerel_name", "new_thing", "solnerel_excludedattributes", "new_secret", "solnerel_action", new OptionSetValue(1));
            configuration.create("solnerel_deploymententity", "solnerel_order", 2, "solnerel_deploymentsynchronizationid", synchronizationReference,
                "solnerel_name", "new_other", "solnerel_action", new OptionSetValue(2));
            // description lacks the new_ prefix, so, like the excluded new_secret, it must not
            // reach the destination.
            Guid thing = source.create("new_thing", "new_name", "thing", "new_secret", "hidden", "description", "not prefixed");
            Guid other = source.create("new_other", "new_name", "updated");
            // A record that exists only in the destination, which the clear step must remove.
            Guid cleared = destination.create("new_thing", "new_name", "cleared");
            // This record has the source record's id, an extra attribute the source lacks, and
            // statecode 1. This lets the update be seen to overwrite new_name while keeping
            // new_kept.
            destination.Create(new Entity("new_other") { Id = other, Attributes = { { "new_name", "old" }, { "new_kept", "kept" }, { "statecode", new OptionSetValue(1) } } });

            Entity[] logs = process(synchronizationId);

            // The destination's copy of A must equal the source zip byte for byte.
            Assert.Equal(solutionA, ((ExportSolutionResponse)destination.Execute(new ExportSolutionRequest { SolutionName = "A" })).ExportSolutionFile);
            // The export of Missing logs an error in place of its completed message, and the run
            // goes on. Clears run in reverse entity order, new_other and then new_thing, and
            // copies run in entity order, for 16 logs in all.
            Assert.Equal(new[]
            {
                "deploymentstarted", "solutionexportstarted - A", "solutionexportcompleted - A", "solutionimportstarted - A", "solutionimportcompleted - A",
                "solutionexportstarted - Missing", "The solution Missing does not exist. - Missing", "dataclearstarted - new_other", "dataclearcompleted - new_other", "dataclearstarted - new_thing",
                "dataclearcompleted - new_thing", "datacopystarted - new_thing", "datacopycompleted - new_thing", "datacopystarted - new_other",
                "datacopycompleted - new_other", "deploymentcompleted"
            }, logs.Select(log => (string)log.Attributes["solnerel_name"]));
            Assert.Equal(Enumerable.Range(1, 16), logs.Select(log => (int)log.Attributes["solnerel_order"]));
            // Each log records the test client's user agent and points to the synchronization. No
            // log is written to the source org.
            Assert.All(logs, log => Assert.Equal(Host.UserAgent, log.Attributes["solnerel_useragent"]));
            Assert.All(logs, log => Assert.Equal("solnerel_deploymentsynchronization", ((EntityReference)log.Attributes["solnerel_developmentsynchronizationid"]).LogicalName));
            Assert.Empty(records(source, "solnerel_deploymentsynchronizationlog"));
            // Of these logs, only logs[2] (solutionexportcompleted - A) and logs[4]
            // (solutionimportcompleted - A) carry an annotation. Each annotation holds the
            // solution zip in base64.
            Entity[] attachments = records(configuration, "annotation").Where(attachment => logs.Any(log => log.Id == ((EntityReference)attachment.Attributes["objectid"]).Id)).ToArray();
            Assert.Equal(new[] { logs[2].Id, logs[4].Id }, attachments.Select(attachment => ((EntityReference)attachment.Attributes["objectid"]).Id));
            Assert.All(attachments, attachment => Assert.Equal("solnerel_deploymentsynchronizationlog", ((EntityReference)attachment.Attributes["objectid"]).LogicalName));
            Assert.All(attachments, attachment => Assert.Equal(Convert.ToBase64String(solutionA), attachment.Attributes["documentbody"]));

            // Exactly one new_thing remains: the copy of the source record, under the same id. Its
            // only keys are new_name and statecode, so the excluded and unprefixed attributes were
            // dropped.
            Entity copied = Assert.Single(records(destination, "new_thing"));
            Assert.Equal(thing, copied.Id);
            Assert.Equal(new[] { "new_name", "statecode" }, copied.Attributes.Select(attribute => attribute.Key).OrderBy(key => key));
            Assert.DoesNotContain(cleared, records(destination, "new_thing").Select(record => record.Id));
            // new_other got clear logs, yet its existing record survives and is updated in place.
            Entity updated = records(destination, "new_other").Single(record => record.Id == other);
            Assert.Equal("updated", updated.Attributes["new_name"]);
            Assert.Equal("kept", updated.Attributes["new_kept"]);
        }

        [Fact]
        public void putsTheSiteMapIntoTheImportedSolution()
        {
            source.Execute(new ImportSolutionRequest { CustomizationFile = solutionA });
            // No solnerel_order and no solnerel_clear are set, so no clear logs appear.
            // solnerel_includesitemap adds the sitemap step.
            Guid synchronizationId = synchronization("solnerel_solutions", "A", "solnerel_includesitemap", true, "solnerel_sitemap", "<SiteMap>Areas</SiteMap>");
            configuration.create("solnerel_deploymententity", "solnerel_deploymentsynchronizationid", new EntityReference("solnerel_deploymentsynchronization", synchronizationId),
                "solnerel_name", "new_thing", "solnerel_action", new OptionSetValue(1));

            Entity[] logs = process(synchronizationId);

            byte[] imported = ((ExportSolutionResponse)destination.Execute(new ExportSolutionRequest { SolutionName = "A" })).ExportSolutionFile;
            using (ZipFile zipFile = new ZipFile(new MemoryStream(imported)))
            {
                // The imported zip keeps exactly its two entries. The site map XML follows
                // </Entities> and is followed by "\r\r" before <EntityMaps>.
                Assert.Equal(new[] { "customizations.xml", "solution.xml" }, zipFile.Cast<ZipEntry>().Select(entry => entry.Name).OrderBy(name => name));
                string customizations = new StreamReader(zipFile.GetInputStream(zipFile.GetEntry("customizations.xml"))).ReadToEnd();
                Assert.Equal("<ImportExportXml><Entities></Entities><SiteMap>Areas</SiteMap>\r\r<EntityMaps></EntityMaps></ImportExportXml>", customizations);
            }
            // The sitemap logs fall between the export of A and its import.
            Assert.Equal(new[]
            {
                "deploymentstarted", "solutionexportstarted - A", "solutionexportcompleted - A", "sitemapstarted - A", "sitemapcompleted - A",
                "solutionimportstarted - A", "solutionimportcompleted - A", "datacopystarted - new_thing", "datacopycompleted - new_thing", "deploymentcompleted"
            }, logs.Select(log => (string)log.Attributes["solnerel_name"]));
        }

        [Fact]
        public void aFailedCopyIsNotReportedAsCompleted()
        {
            // An empty solution list produces no solution logs at all.
            Guid synchronizationId = synchronization("solnerel_order", 1, "solnerel_solutions", "");
            configuration.create("solnerel_deploymententity", "solnerel_order", 1, "solnerel_deploymentsynchronizationid", new EntityReference("solnerel_deploymentsynchronization", synchronizationId),
                "solnerel_name", "new_thing", "solnerel_action", new OptionSetValue(2));
            // Action 2 on a record that the destination lacks makes the copy fail.
            source.create("new_thing", "new_name", "not in the destination");

            Assert.Throws<WebException>(() => post(synchronizationId));

            // The last log written is the copy's started message, and no completed log follows it.
            Assert.Equal("datacopystarted - new_thing", logs(synchronizationId).Last().Attributes["solnerel_name"]);
        }

        [Fact]
        public void anEmptyIdDoesNothing()
        {
            // An empty id makes the service answer with an empty body, which Host.post turns into
            // null.
            Assert.Null(Host.post("processDeploymentSynchronization", new NameValueCollection { { "deploymentSynchronizationId", "" } }));
        }
    }
}
