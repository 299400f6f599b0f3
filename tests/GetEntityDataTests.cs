/*
 * Tests getEntityData over HTTP by posting form fields and reading the Entity elements of the XML
 * answer. Also checks that the service contract exposes exactly two operations. Records go into
 * the configuration org under an entity name unique to each run, so other tests' data cannot
 * match.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.ServiceModel.Description;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Xunit;

namespace ConnectIntegrationHub.WebService.Tests
{
    public class GetEntityDataTests
    {
        /// <summary>
        /// The elements of the answer are in this namespace, so every lookup must qualify names
        /// with it.
        /// </summary>
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        private static XElement[] getEntityData(string entityName, string fieldNames, int recordCount, bool includeStateCode)
        {
            XDocument answer = Host.post("getEntityData", new NameValueCollection
            {
                { "entityName", entityName },
                { "fieldNames", fieldNames },
                { "recordCount", recordCount.ToString() },
                { "includeStateCode", includeStateCode.ToString() }
            });
            // Returns only the Entity children directly under the root, in document order.
            return answer.Root.Elements(Tempuri + "Entity").ToArray();
        }

        private static Guid[] ids(XElement[] entities)
        {
            return entities.Select(entity => new Guid(entity.Element(Tempuri + "Id").Value)).ToArray();
        }

        [Fact]
        public void returnsTheActiveRecordsUpToRecordCount()
        {
            string entityName = "new_item" + Guid.NewGuid().ToString("N");
            IOrganizationService organization = Host.organization(Host.ConfigurationOrganizationUri);
            Guid first = organization.create(entityName, "new_name", "first");
            Guid second = organization.create(entityName, "new_name", "second");
            // The one record with statecode 1, which a call with includeStateCode true must leave
            // out.
            Guid inactive = organization.create(entityName, "new_name", "inactive", "statecode", new OptionSetValue(1));

            // recordCount 0 sets no limit. fieldNames "new_name" yields one attribute element for
            // each entity.
            XElement[] active = getEntityData(entityName, "new_name", 0, true);

            Assert.Equal(new[] { first, second }, ids(active));
            Assert.All(active, entity => Assert.Single(entity.Element(Tempuri + "Attributes").Elements()));
            // recordCount 1 keeps only the first record. An empty fieldNames still returns that
            // record.
            Assert.Equal(new[] { first }, ids(getEntityData(entityName, "", 1, true)));
            // includeStateCode false returns all three records, in creation order.
            Assert.Equal(new[] { first, second, inactive }, ids(getEntityData(entityName, "", 0, false)));
        }

        [Fact]
        public void theServiceContractHasOneGetEntityDataOperation()
        {
            Assert.Equal(new[] { "getEntityData", "processDeploymentSynchronization" },
                         ContractDescription.GetContract(typeof(Service)).Operations.Select(operation => operation.Name).OrderBy(name => name));
        }
    }
}
