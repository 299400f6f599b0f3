/*
 * Serializable settings record with source and destination configuration ids, prefix and solution
 * strings, Managed and Clear switches, optional site map content, and a started/completed message
 * pair for each stage. It has no behavior; every member is a plain auto-property.
 */
using System;

namespace ConnectIntegrationHub.WebService.CRM
{
    [Serializable]
    public class DeploymentSynchronization 
    {
        #region Properties
        public Guid Id { get; set; }
        public int? Order { get; set; }
        public string Name { get; set; }
        public Guid SourceDeploymentConfigurationId { get; set; }
        public Guid DestinationDeploymentConfigurationId { get; set; }
        /// <summary>
        /// Prefixes and Solutions are single strings, and any list format inside them is left to
        /// whatever code reads them.
        /// </summary>
        public string Prefixes { get; set; }
        public string Solutions { get; set; }
        public bool Managed { get; set; }
        public bool Clear { get; set; }
        public string DeploymentStartedMessage { get; set; }
        public string DeploymentCompletedMessage { get; set; }
        public string SolutionExportStartedMessage { get; set; }
        public string SolutionExportCompletedMessage { get; set; }
        public string SolutionImportStartedMessage { get; set; }
        public string SolutionImportCompletedMessage { get; set; }
        public string DataClearStartedMessage { get; set; }
        public string DataClearCompletedMessage { get; set; }
        public string DataCopyStartedMessage { get; set; }
        public string DataCopyCompletedMessage { get; set; }
        public string SiteMapStartedMessage { get; set; }
        public string SiteMapCompletedMessage { get; set; }
        /// <summary>
        /// IncludeSiteMap and SiteMap are independent properties, and nothing here ties one to the
        /// other.
        /// </summary>
        public bool IncludeSiteMap { get; set; }
        public string SiteMap { get; set; }
        #endregion Properties
    } // Class DeploymentSynchronization
} // Namespace
