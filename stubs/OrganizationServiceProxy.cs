// Stand-in for the Dynamics CRM SDK's Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy (see README).
// It talks to no server: the org named by the uri's host is kept in the file <host>.org in the folder that the
// environment variable CRM_STANDIN_FOLDER names, loaded and saved on each call, so that the web service,
// the tests and a user's own program share it. It does the work of the calls that the project makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;

using ICSharpCode.SharpZipLib.Zip;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk.Client
{
    /// <summary>
    /// Every public call goes through call, which opens the org file with FileShare.None, loads the
    /// saved Organization (a new one if the file is empty), runs the work on it and writes it back,
    /// so calls from different processes take turns on the same records and solutions; the
    /// constructor ignores the credentials and homeRealmUri.
    /// </summary>
    public class OrganizationServiceProxy : IOrganizationService
    {
        private const string FolderVariable = "CRM_STANDIN_FOLDER";

        private readonly string _FileName;

        public OrganizationServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
        {
            string folder = Environment.GetEnvironmentVariable(FolderVariable);

            if (String.IsNullOrEmpty(folder))
            {
                throw new InvalidOperationException("The environment variable " + FolderVariable + " names no folder for the stand-in orgs.");
            }
            _FileName = Path.Combine(folder, uri.Host + ".org");
        }

        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Authenticate has an empty body here, while the SDK's proxy signs in against the server.
        /// </summary>
        public void Authenticate()
        {
        }

        public Guid Create(Entity entity)
        {
            return call(organization =>
            {
                Entity record = copy(entity, null);

                if (record.Id == Guid.Empty)
                {
                    record.Id = Guid.NewGuid();
                }
                if (organization.find(record.LogicalName, record.Id) != null)
                {
                    throw new FaultException("A record with the id " + record.Id + " already exists in " + record.LogicalName + ".");
                }
                if (!record.Attributes.Contains("statecode"))
                {
                    record.Attributes.Add("statecode", new OptionSetValue(0));
                }
                organization.table(record.LogicalName).Add(record);
                return record.Id;
            });
        }

        public void Update(Entity entity)
        {
            call(organization =>
            {
                Entity record = organization.get(entity.LogicalName, entity.Id);

                foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                {
                    record.Attributes[attribute.Key] = attribute.Value;
                }
                return record.Id;
            });
        }

        public void Delete(string entityName, Guid id)
        {
            call(organization => organization.table(entityName).Remove(organization.get(entityName, id)));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is accepted, so QueryByAttribute or FetchExpression, which the
            // SDK serves, fail at this cast; only the top-level Conditions are tested and all must
            // hold, so nested Filters and an Or operator are ignored, and PagingCookie is never
            // set.
            QueryExpression expression = (QueryExpression)query;

            return call(organization =>
            {
                IEnumerable<Entity> records = organization.table(expression.EntityName)
                                                          .Where(record => expression.Criteria.Conditions.All(condition => matches(record, condition)));
                EntityCollection collection = new EntityCollection();
                PagingInfo page = expression.PageInfo;

                if (expression.TopCount != null)
                {
                    records = records.Take(expression.TopCount.Value);
                }
                if (page != null && page.Count > 0)
                {
                    int skipped = (page.PageNumber - 1) * page.Count;

                    collection.MoreRecords = records.Count() > skipped + page.Count;
                    records = records.Skip(skipped).Take(page.Count);
                }
                foreach (Entity record in records)
                {
                    collection.Entities.Add(copy(record, expression.ColumnSet));
                }
                return collection;
            });
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            return call(organization =>
            {
                if (request is WhoAmIRequest)
                {
                    // The SDK answers WhoAmIRequest with a WhoAmIResponse carrying the user's id;
                    // this stub gives an empty OrganizationResponse.
                    return new OrganizationResponse();
                }
                if (request is ExportSolutionRequest)
                {
                    return exportSolution(organization, (ExportSolutionRequest)request);
                }
                if (request is ImportSolutionRequest)
                {
                    importSolution(organization, (ImportSolutionRequest)request);
                    return new OrganizationResponse();
                }
                if (request is RetrieveAttributeRequest)
                {
                    return retrieveAttribute(organization, (RetrieveAttributeRequest)request);
                }
                throw new NotSupportedException("The stand-in org does not answer " + request.GetType().Name + ".");
            });
        }

        private static ExportSolutionResponse exportSolution(Organization organization, ExportSolutionRequest request)
        {
            if (!organization.Solutions.ContainsKey(request.SolutionName))
            {
                throw new FaultException("The solution " + request.SolutionName + " does not exist.");
            }
            return new ExportSolutionResponse { ExportSolutionFile = organization.Solutions[request.SolutionName] };
        }

        private static void importSolution(Organization organization, ImportSolutionRequest request)
        {
            using (ZipFile zipFile = new ZipFile(new MemoryStream(request.CustomizationFile)))
            {
                XDocument manifest = XDocument.Load(zipFile.GetInputStream(zipFile.GetEntry("solution.xml")));

                // Importing only stores the zip under the manifest's UniqueName and applies no
                // customizations, so an export returns these same bytes.
                organization.Solutions[manifest.Descendants("UniqueName").First().Value] = request.CustomizationFile;
            }
        }

        // CRM keeps option labels in stringmap records: objecttypecode, attributename, attributevalue and value (the label)
        private static RetrieveAttributeResponse retrieveAttribute(Organization organization, RetrieveAttributeRequest request)
        {
            // Every attribute is answered as a picklist built from stringmap records, whatever its
            // type, unlike the SDK, which returns the attribute's stored metadata.
            PicklistAttributeMetadata picklist = new PicklistAttributeMetadata { OptionSet = new OptionSetMetadata() };

            foreach (Entity option in organization.table("stringmap")
                                                  .Where(record => Equals(record.Attributes["objecttypecode"], request.EntityLogicalName)
                                                                && Equals(record.Attributes["attributename"], request.LogicalName)))
            {
                picklist.OptionSet.Options.Add(new OptionMetadata
                {
                    Value = (int)option.Attributes["attributevalue"],
                    Label = new Label { UserLocalizedLabel = new LocalizedLabel { Label = (string)option.Attributes["value"] } }
                });
            }
            return new RetrieveAttributeResponse { AttributeMetadata = picklist };
        }

        private static bool matches(Entity record, ConditionExpression condition)
        {
            if (condition.Operator != ConditionOperator.Equal)
            {
                throw new NotSupportedException("The stand-in org only filters with ConditionOperator.Equal.");
            }
            if (!record.Attributes.Contains(condition.AttributeName))
            {
                return false;
            }

            object value = record.Attributes[condition.AttributeName];
            OptionSetValue optionSetValue = value as OptionSetValue;

            return Equals(optionSetValue != null ? optionSetValue.Value : value, condition.Values[0]);
        }

        private static Entity copy(Entity entity, ColumnSet columnSet)
        {
            Entity record = new Entity(entity.LogicalName) { Id = entity.Id };

            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                if (columnSet == null || columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                {
                    record.Attributes.Add(attribute);
                }
            }
            return record;
        }

        private T call<T>(Func<Organization, T> work)
        {
            BinaryFormatter formatter = new BinaryFormatter();

            using (FileStream stream = new FileStream(_FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Organization organization = stream.Length > 0 ? (Organization)formatter.Deserialize(stream) : new Organization();
                T result = work(organization);

                stream.SetLength(0);
                formatter.Serialize(stream, organization);
                return result;
            }
        }

        [Serializable]
        private class Organization
        {
            public readonly Dictionary<string, List<Entity>> Records = new Dictionary<string, List<Entity>>();
            public readonly Dictionary<string, byte[]> Solutions = new Dictionary<string, byte[]>();

            public List<Entity> table(string entityName)
            {
                if (!Records.ContainsKey(entityName))
                {
                    Records[entityName] = new List<Entity>();
                }
                return Records[entityName];
            }

            public Entity find(string entityName, Guid id)
            {
                return table(entityName).FirstOrDefault(record => record.Id == id);
            }

            public Entity get(string entityName, Guid id)
            {
                Entity record = find(entityName, id);

                if (record == null)
                {
                    throw new FaultException(entityName + " with id " + id + " does not exist.");
                }
                return record;
            }
        }
    }
}
