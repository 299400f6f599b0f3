/*
 * Copies Dynamics CRM solutions and data from one environment to another, driven by deployment
 * records that are themselves stored in CRM. On construction, the service records who made the
 * HTTP request and loads every deployment synchronization, deployment entity and environment
 * configuration from the CRM organization named in local settings.
 * processDeploymentSynchronization then looks up one synchronization by id, exports each listed
 * solution from the source environment and imports it into the destination. It can also splice
 * site map XML into the exported package first. It then optionally clears and copies entity data,
 * writing a numbered log record (sometimes with the zip attached as a note) to the settings
 * organization at every step.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using ConnectIntegrationHub.WebService.CRM;
using ConnectIntegrationHub.WebService.Common;

namespace ConnectIntegrationHub.WebService
{

    /// <summary>
    /// The instance holds request details and the loaded deployment lists in its properties, so a
    /// single constructor call must finish before any operation reads them.
    /// </summary>
    [ServiceContract]
    public class Service
    {


        /// <summary>
        /// Set by setRequestUserInfo and copied onto every log record. A null or empty value is
        /// written as Constants.Unknown at log time.
        /// </summary>
        [DataMember()]
        public string UserAgent { get; set; }
        [DataMember()]
        public string UserHostName { get; set; }
        [DataMember()]
        public string UserHostAddress { get; set; }
        /// <summary>
        /// The organization read from local settings. Deployment records are read from it and logs
        /// are written to it, unlike the source and destination environments in Configurations.
        /// </summary>
        [DataMember()]
        public Configuration SolutionDeploymentConfiguration { get; set; }
        /// <summary>
        /// Source and destination environments, matched by record Id against the ids a
        /// DeploymentSynchronization holds.
        /// </summary>
        [DataMember()]
        public List<Configuration> Configurations { get; set; }
        [DataMember()]
        public List<DeploymentEntity> SolutionDeploymentEntities { get; set; }
        [DataMember()]
        public List<DeploymentSynchronization> DeploymentSynchronizations { get; set; }

       
        /// <summary>
        /// Every construction reads the request and, when prepareAllConfigurations is true, makes
        /// three full CRM queries. Passing false leaves the three lists empty.
        /// </summary>
        public Service(bool prepareAllConfigurations)
        {
            this.setRequestUserInfo();
            this.prepare(prepareAllConfigurations);
        }



        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public void processDeploymentSynchronization(Guid deploymentSynchronizationId)
        {
            // Lookup to the synchronization record that every log entry in this run points to.
            EntityReference deploymentSynchronizationEntityReference = new EntityReference("solnerel_deploymentsynchronization", deploymentSynchronizationId);
            // First() throws InvalidOperationException when the id is not among the loaded
            // synchronizations, as happens when the service was built with
            // prepareAllConfigurations false.
            DeploymentSynchronization deploymentSynchronization = this.DeploymentSynchronizations.Where(p => p.Id == deploymentSynchronizationId).First();
            // The source and destination ids come from lookups on the synchronization record. A
            // configuration that was not loaded makes First() throw before any log is written.
            Configuration sourceEnvironment =     this.Configurations.Where(p => p.Id == deploymentSynchronization.SourceDeploymentConfigurationId).First();
            Configuration destinationEnvironment = this.Configurations.Where(p => p.Id == deploymentSynchronization.DestinationDeploymentConfigurationId).First();
            // Numbers each log record in the order it is written, shared across the solution and
            // data phases. For example, one solution without a site map gives logs 1 (start), 2 to
            // 5 (export started, completed, import started, completed).
            int order = 1;

            createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DeploymentStartedMessage);

            // Each comma-separated piece is used exactly as split, with no trimming, so "a,b" runs
            // two exports named "a" and "b".
            foreach (string solution in deploymentSynchronization.Solutions.Split(','))
            {
                // A failure in one solution is logged and the loop moves on to the next, so later
                // solutions and the data phase still run.
                try
                {
                    createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.SolutionExportStartedMessage + " - " + solution);

                    ExportSolutionRequest exportApplicationSolutionRequest = new ExportSolutionRequest();
                    exportApplicationSolutionRequest.Managed = deploymentSynchronization.Managed;
                    exportApplicationSolutionRequest.SolutionName = solution;
                    // The export runs against the source environment's service, and the Managed
                    // flag on the synchronization picks managed or unmanaged output.
                    ExportSolutionResponse exportApplicationSolutionResponse = (ExportSolutionResponse)sourceEnvironment.Service.Execute(exportApplicationSolutionRequest);

                    byte[] exportedSolution = exportApplicationSolutionResponse.ExportSolutionFile;

                    // The completed log carries the exported zip as a note attachment named after
                    // the solution.
                    createDeploymentSynchronizationLog(
                        this.SolutionDeploymentConfiguration,
                        deploymentSynchronizationEntityReference,
                        order++,
                        deploymentSynchronization.SolutionExportCompletedMessage + " - " + solution,
                        solution + FileExtensions.ZipFile,
                        exportedSolution
                    );

                    // The site map branch rewrites exportedSolution in place, so the import below
                    // receives the modified package.
                    if (deploymentSynchronization.IncludeSiteMap)
                    {
                        // A scratch directory named from a fresh GUID keeps concurrent runs apart.
                        // The zip file sits beside it, named from the same path without its
                        // trailing separator.
                        string path = Routines.getDirectory(Guid.NewGuid().ToString());
                        string fileName = path.TrimEnd(Path.DirectorySeparatorChar) + FileExtensions.ZipFile;

                        // This started log still attaches the unmodified export, because the bytes
                        // have not yet been rewritten.
                        createDeploymentSynchronizationLog(
                            this.SolutionDeploymentConfiguration,
                            deploymentSynchronizationEntityReference,
                            order++,
                            deploymentSynchronization.SiteMapStartedMessage + " - " + solution,
                            solution + FileExtensions.ZipFile,
                            exportedSolution
                        );

                        File.WriteAllBytes(fileName, exportedSolution);

                        // The export is written to disk and unpacked into the scratch directory so
                        // that the customizations XML can be edited as text.
                        Common.ZipFiles.extract(fileName, path);

                        // The file name is joined straight onto path, so the directory from
                        // getDirectory is expected to end with a separator. This is the same
                        // separator that TrimEnd strips when naming the zip.
                        string customizationsFileName = path + Constants.customizations_Xml_Filename;
                        // String.Replace acts on every occurrence of the tag, putting the site map
                        // text and two carriage returns in front of each one.
                        string text = File.ReadAllText(customizationsFileName).Replace(Constants.EntityMaps_Xml_Tag, deploymentSynchronization.SiteMap + "\r\r" + Constants.EntityMaps_Xml_Tag);
                        File.WriteAllText(customizationsFileName, text);

                        // The edited directory is packed back into the same zip path and read back
                        // as the bytes to import.
                        Common.ZipFiles.create(fileName, path);

                        exportedSolution = File.ReadAllBytes(fileName);


                        createDeploymentSynchronizationLog(
                            this.SolutionDeploymentConfiguration,
                            deploymentSynchronizationEntityReference,
                            order++,
                            deploymentSynchronization.SiteMapCompletedMessage + " - " + solution,
                            solution + FileExtensions.ZipFile,
                            exportedSolution
                        );


                        // Cleanup errors are swallowed so that a locked temp file cannot stop the
                        // import.
                        try
                        {
                            Directory.Delete(path, true); 
                            File.Delete(fileName);
                        }
                        catch { }

                    }

                    // The import request carries only the package bytes, so all other import
                    // options keep their SDK defaults.
                    ImportSolutionRequest importSolutionRequest = new ImportSolutionRequest { CustomizationFile = exportedSolution };

                    createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.SolutionImportStartedMessage + " - " + solution);
                    // The import runs against the destination environment. If it throws, the
                    // completed log below is skipped and the catch logs the message instead.
                    destinationEnvironment.Service.Execute(importSolutionRequest);


                    createDeploymentSynchronizationLog(
                        this.SolutionDeploymentConfiguration,
                        deploymentSynchronizationEntityReference,
                        order++,
                        deploymentSynchronization.SolutionImportCompletedMessage  + " - " + solution,
                        solution + FileExtensions.ZipFile,
                        exportedSolution
                    );



                }
                catch (Exception exception)
                {
                    // The exception text is logged with the solution name, and this log carries no
                    // attachment.
                    createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, exception.Message + " - " + solution);
                }
            }

            // Deployment entities are linked to synchronizations by id. A synchronization with
            // none skips both data loops, and only the start and completed logs follow.
            List<DeploymentEntity> deploymentSynchronizationEntities = this.SolutionDeploymentEntities.Where(deploymentEntity => deploymentEntity.DeploymentSynchronizationId == deploymentSynchronization.Id).ToList();

            if (deploymentSynchronization.Clear)
            {
                // Clearing runs in descending Order, the reverse of the copy loop, so entities
                // copied last are emptied first.
                foreach (DeploymentEntity entity in deploymentSynchronizationEntities.OrderByDescending(p => p.Order))
                {
                    
                    createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DataClearStartedMessage + " - " + entity.Name);
                    // getEntityData is called with its defaults, so only destination records whose
                    // statecode equals StateCodes.Active are fetched and deleted. Other records
                    // stay in place.
                    foreach (Entity record in getEntityData(destinationEnvironment.Service, entity.Name))
                    {
                        // A failed delete is ignored and the loop continues with the next record,
                        // and no log entry is written for it.
                        try { destinationEnvironment.Service.Delete(entity.Name, record.Id); }
                        catch { }
                    }

                    createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DataClearCompletedMessage + " - " + entity.Name);

                }
            }

            // Copying runs in ascending Order. Each entity gets a started and a completed log
            // around copyEntities, which has no try block here, so a failure ends the whole run.
            foreach (DeploymentEntity entity in deploymentSynchronizationEntities.OrderBy(p => p.Order))
            {
                createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DataCopyStartedMessage + " - " + entity.Name);
                copyEntities(deploymentSynchronization, entity, sourceEnvironment, destinationEnvironment);
                createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DataCopyCompletedMessage + " - " + entity.Name);
            }

            // Written only when every data copy returned without throwing.
            createDeploymentSynchronizationLog(this.SolutionDeploymentConfiguration, deploymentSynchronizationEntityReference, order++, deploymentSynchronization.DeploymentCompletedMessage);

        }


        /// <summary>
        /// Web-exposed form that always queries the settings organization in
        /// SolutionDeploymentConfiguration, passing all other arguments through unchanged.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        public List<Entity> getEntityData(string entityName, List<string> fieldNames = null, List<ConditionExpression> conditions = null, int? recordCount = null, bool includeStateCode = true)
        {
            return getEntityData
            (
                SolutionDeploymentConfiguration.Service, entityName, fieldNames, conditions, recordCount, includeStateCode
            );
        }


        /// <summary>
        /// Builds one QueryExpression and pages through it, gathering every returned record into a
        /// single list. All columns come back unless fieldNames lists some, and every supplied
        /// condition goes into one filter. That filter uses the SDK default AND, so every condition
        /// must hold.
        /// </summary>
        public List<Entity> getEntityData(IOrganizationService service, string entityName, List<string> fieldNames = null, List<ConditionExpression> conditions = null, int? recordCount = null, bool includeStateCode = true)
        {
            List<Entity> entities = new List<Entity>();

            QueryExpression query = new QueryExpression(entityName);
            query.ColumnSet.AllColumns = true;
            
            if (fieldNames != null && fieldNames.Count > 0)
            {
                query.ColumnSet = new ColumnSet(fieldNames.ToArray());
            }

            

         
            FilterExpression filter = new FilterExpression();
            if (conditions != null && conditions.Count > 0)
            {
                foreach (ConditionExpression condition in conditions)
                {
                    filter.Conditions.Add(condition);
                }
            }

            
            // On by default. The active-state condition is added next to the caller's conditions,
            // so callers that need inactive records must pass false.
            if (includeStateCode)
            {
                ConditionExpression conditionStatus = new ConditionExpression();
                conditionStatus.AttributeName = "statecode";
                conditionStatus.Operator = ConditionOperator.Equal;
                conditionStatus.Values.Add(StateCodes.Active);
                filter.Conditions.Add(conditionStatus);
            }
            query.Criteria = filter;


            query.PageInfo = new PagingInfo();
            // With recordCount set, TopCount caps the result and page settings stay at their
            // defaults. Otherwise records are fetched 1000 per page, starting at page 1.
            if (recordCount != null)
            {
                query.TopCount = recordCount;
            }
            else
            {
                query.PageInfo.ReturnTotalRecordCount = true;
                query.PageInfo.Count = 1000;
                query.PageInfo.PageNumber = 1;
                query.PageInfo.PagingCookie = null;
            }


         
            // Each pass appends one page. While MoreRecords is true, the loop moves to the next
            // page number and sends back the returned paging cookie. For example, 2500 matching
            // records take three calls returning 1000, 1000 and 500.
            while (true)
            {
                EntityCollection retrieved = service.RetrieveMultiple(query);
                foreach (Entity e in retrieved.Entities)
                { entities.Add(e); }
                if (retrieved.MoreRecords)
                { query.PageInfo.PageNumber++; query.PageInfo.PagingCookie = retrieved.PagingCookie; }
                else { break; }
            }
            return entities;

        }


        /// <summary>
        /// Reads the entity's active source records and rebuilds each one with only the chosen
        /// attributes, then creates or updates it in the destination under the same Id.
        /// </summary>
        private void copyEntities(DeploymentSynchronization deploymentSynchronization, DeploymentEntity deploymentEntity, Configuration sourceConfiguration, Configuration destinationConfiguration,  List<ConditionExpression> conditions = null)
        {
            IOrganizationService sourceService = sourceConfiguration.Service;
            IOrganizationService destinationService = destinationConfiguration.Service;

            // Prefixes are split without dropping empty pieces, and an empty prefix matches every
            // attribute name. Excluded attributes drop empty pieces, so an empty list excludes
            // nothing.
            string[] prefixes = deploymentSynchronization.Prefixes.Split(',');
            string[] excludedAttributes = deploymentEntity.ExcludedAttributes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (Entity sourceEntity in this.getEntityData(sourceService, deploymentEntity.Name, null, conditions))
            {
                Entity destinationEntity = new Entity(deploymentEntity.Name);
                // Keeping the source Id means the destination record has the same GUID, which is
                // what lets Update find it.
                destinationEntity.Id = sourceEntity.Id;

                foreach (KeyValuePair<string, object> attribute in sourceEntity.Attributes)
                {
                   
                    // An attribute is kept only if its name starts with some prefix and with no
                    // excluded entry, compared without regard to case. With prefixes "solnerel_"
                    // and excluded "solnerel_int", "solnerel_internalcode" is dropped and
                    // "solnerel_name" is kept.
                    if (prefixes
                                .Where(prefix => (attribute.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).Any()
                        )
                    {
                        if (!excludedAttributes
                                .Where(excludedAttribute => (attribute.Key.StartsWith(excludedAttribute, StringComparison.OrdinalIgnoreCase))).Any()
                        )
                        {
                            destinationEntity.Attributes.Add(attribute);
                        }


                    }
                }

                
                // Only the Create and Update actions write anything. Any other action value reads
                // the source data and discards it.
                if (deploymentEntity.Action == DeploymentEntity.Actions.Create)
                {
                    destinationService.Create(destinationEntity);
                }
                else if (deploymentEntity.Action == DeploymentEntity.Actions.Update)
                {
                    destinationService.Update(destinationEntity);
                }
                
            }

        }


        /// <summary>
        /// Builds the settings connection from Routines, then, if asked, loads all synchronization,
        /// entity and configuration records from it.
        /// </summary>
        private void prepare(bool prepareAllConfigurations = true)
        {

            string solutionDeploymentConfigurationName = Routines.getCRMConfigurationName();
            Guid? applicationId = Routines.getCRMApplicationId();
            Configuration.InstallationTypes installationType = Routines.getCRMInstallationType();
            string organizationUri = Routines.getCRMOrganizationUri();
            string userName = Routines.getCRMUserName();
            string password = Routines.getCRMPassword();

            // The configuration is given a fresh random Guid rather than a stored record id, so it
            // never matches any id in Configurations.
            this.SolutionDeploymentConfiguration = new Configuration(
                              Guid.NewGuid(),
                              solutionDeploymentConfigurationName,
                              installationType,
                              organizationUri,
                              applicationId,
                              userName,
                              password);

            IOrganizationService organizationService = this.SolutionDeploymentConfiguration.Service;

            // The lists are created even when nothing is loaded, so later LINQ calls see empty
            // lists rather than null.
            this.DeploymentSynchronizations = new List<DeploymentSynchronization>();
            this.SolutionDeploymentEntities = new List<DeploymentEntity>();
            this.Configurations = new List<Configuration>();

            if (prepareAllConfigurations)
            {

                // Sorted by solnerel_order as read. Like the other two loads, this uses
                // getEntityData defaults, so only active records are loaded.
                IEnumerable<Entity> deploymentSynchronizationList = this.getEntityData(organizationService, "solnerel_deploymentsynchronization")
                                                      .OrderBy(p => p.getAttributeInteger("solnerel_order"));


                foreach (Entity deploymentSynchronization in deploymentSynchronizationList)
                {
                    this.DeploymentSynchronizations.Add(new DeploymentSynchronization()
                    {
                        Id = deploymentSynchronization.Id,
                        SourceDeploymentConfigurationId = deploymentSynchronization.getAttributeEntityReference("solnerel_sourcedeploymentconfigurationid").Id,
                        DestinationDeploymentConfigurationId = deploymentSynchronization.getAttributeEntityReference("solnerel_destinationdeploymentconfiguratid").Id,
                        Order = deploymentSynchronization.getAttributeInteger("solnerel_order"),
                        Name = deploymentSynchronization.getAttributeString("solnerel_name"),
                        Solutions = deploymentSynchronization.getAttributeString("solnerel_solutions"),
                        Managed = deploymentSynchronization.getAttributeBoolean("solnerel_managed"),
                        Prefixes = deploymentSynchronization.getAttributeString("solnerel_prefixes"),
                        Clear = deploymentSynchronization.getAttributeBoolean("solnerel_clear"),
                        DeploymentStartedMessage = deploymentSynchronization.getAttributeString("solnerel_deploymentstartedmessage"),
                        DeploymentCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_deploymentcompletedmessage"),
                        SolutionExportStartedMessage = deploymentSynchronization.getAttributeString("solnerel_solutionexportstartedmessage"),
                        SolutionExportCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_solutionexportcompletedmessage"),
                        SolutionImportStartedMessage = deploymentSynchronization.getAttributeString("solnerel_solutionimportstartedmessage"),
                        SolutionImportCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_solutionimportcompletedmessage"),
                        DataClearStartedMessage = deploymentSynchronization.getAttributeString("solnerel_dataclearstartedmessage"),
                        DataClearCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_dataclearcompletedmessage"),
                        DataCopyStartedMessage = deploymentSynchronization.getAttributeString("solnerel_datacopystartedmessage"),
                        DataCopyCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_datacopycompletedmessage"),
                        SiteMapStartedMessage = deploymentSynchronization.getAttributeString("solnerel_sitemapstartedmessage"),
                        SiteMapCompletedMessage = deploymentSynchronization.getAttributeString("solnerel_sitemapcompletedmessage"),
                        IncludeSiteMap = deploymentSynchronization.getAttributeBoolean("solnerel_includesitemap"),
                        SiteMap =deploymentSynchronization.getAttributeString("solnerel_sitemap")
                    });

                }



                var deploymentEntityList = this.getEntityData(organizationService, "solnerel_deploymententity")
                                          .OrderBy(p => p.getAttributeInteger("solnerel_order"));

                foreach (Entity deploymentSynchronizationEntity in deploymentEntityList)
                {
                    // Loaded for every synchronization at once. processDeploymentSynchronization
                    // filters them by DeploymentSynchronizationId and re-sorts them itself.
                    this.SolutionDeploymentEntities.Add
                    (
                        new DeploymentEntity()
                        {
                            DeploymentSynchronizationId = deploymentSynchronizationEntity.getAttributeEntityReference("solnerel_deploymentsynchronizationid").Id,
                            Order = deploymentSynchronizationEntity.getAttributeInteger("solnerel_order"),
                            Name = deploymentSynchronizationEntity.getAttributeString("solnerel_name"),
                            ExcludedAttributes = deploymentSynchronizationEntity.getAttributeString("solnerel_excludedattributes"),
                            Action = (DeploymentEntity.Actions)deploymentSynchronizationEntity.getAttributeOptionSetInteger("solnerel_action").Value
                        }
                    );
                }

                var configurations = this.getEntityData(organizationService, "solnerel_deploymentconfiguration");
                foreach (Entity configuration in configurations)
                {
                    // An empty application id becomes null. Any other value is parsed by new Guid,
                    // which throws FormatException on text that is not a GUID and so stops
                    // construction.
                    this.Configurations.Add(
                                    new Configuration
                                    (
                                        configuration.Id,
                                        configuration.getAttributeString("solnerel_name"),
                                        (Configuration.InstallationTypes)configuration.getAttributeOptionSetInteger("solnerel_installationtype").Value,
                                        configuration.getAttributeString("solnerel_organizationuri"),
                                        configuration.getAttributeString("solnerel_applicationid").IsNullOrEmpty() ? (Guid?)null : new Guid(configuration.getAttributeString("solnerel_applicationid")),
                                        configuration.getAttributeString("solnerel_username"),
                                        configuration.getAttributeString("solnerel_password")
                                    ));
                }

            }
        }




        /// <summary>
        /// Creates one log record in the given organization. When both a file name and bytes are
        /// present, it also creates a note holding the file, attached to that new log.
        /// </summary>
        private void createDeploymentSynchronizationLog(Configuration configuration, EntityReference deploymentSynchronizationEntityReference, int order, string description, string fileName = null, byte[] fileBytes = null)
        {
            Entity log = new Entity("solnerel_deploymentsynchronizationlog");
            log.Attributes.Add("solnerel_developmentsynchronizationid", deploymentSynchronizationEntityReference);
            log.Attributes.Add("solnerel_order", order);
            // Values left null or empty by setRequestUserInfo fall back to Constants.Unknown here.
            log.Attributes.Add("solnerel_useragent", Extensions.IsNullOrEmpty(UserAgent) ? Constants.Unknown : UserAgent);
            log.Attributes.Add("solnerel_userhostaddress", Extensions.IsNullOrEmpty(UserHostAddress) ? Constants.Unknown : UserHostAddress);
            log.Attributes.Add("solnerel_userhostname", Extensions.IsNullOrEmpty(UserHostName) ? Constants.Unknown : UserHostName);
            log.Attributes.Add("solnerel_name", description);


            // Create returns the new record's id, and the note below needs it to point at this
            // log.
            EntityReference deploymentSynchronizationLogEntityReference = new EntityReference("solnerel_deploymentsynchronizationlog", configuration.Service.Create(log));

            // Both the name and the bytes are required. A call with only one of them writes the
            // log without a note.
            if (!Extensions.IsNullOrEmpty(fileName) && fileBytes != null)
            {
                Entity attachment = new Entity("annotation");
                attachment.Attributes.Add("isdocument", true);
                attachment.Attributes.Add("subject", fileName);
                attachment.Attributes.Add("notetext", fileName);
                // The note body holds the file as Base64, while filesize records the raw byte
                // count before encoding.
                attachment.Attributes.Add("documentbody", System.Convert.ToBase64String(fileBytes));
                attachment.Attributes.Add("filename", fileName);
                attachment.Attributes.Add("filesize", fileBytes.Length);
                attachment.Attributes.Add("mimetype", MimeTypes.Zip);
                attachment.Attributes.Add("objectid", deploymentSynchronizationLogEntityReference);
                attachment.Attributes.Add("objecttypecode", "solnerel_deploymentsynchronizationlog");
                configuration.Service.Create(attachment);
            }
        }


        /// <summary>
        /// Each value starts as Constants.Unknown and is then replaced from the current request.
        /// The request values may be null, and the log writer handles that.
        /// </summary>
        private void setRequestUserInfo()
        {
            this.UserAgent = Constants.Unknown;
            this.UserHostAddress = Constants.Unknown;
            this.UserHostName = Constants.Unknown;

            if (HttpContext.Current.Request != null)
            {
                this.UserAgent = HttpContext.Current.Request.UserAgent;
                this.UserHostAddress = HttpContext.Current.Request.UserHostAddress;
                this.UserHostName = HttpContext.Current.Request.UserHostName;
            }

            // Requests from the local machine record Constants.Local as both host address and host
            // name, while the user agent stays as sent.
            if (HttpContext.Current.Request.IsLocal)
            {
                this.UserHostAddress = Constants.Local;
                this.UserHostName = Constants.Local;
            }
        }

    }
}
