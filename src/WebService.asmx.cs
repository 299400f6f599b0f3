/*
 * Exposes two session-enabled SOAP methods that hand their work to a Service object.
 * Synchronization runs on a new Service built with true, while entity queries use the Service
 * property, which the constructor builds with false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;

using System.Web;
using System.Web.Services;

using ConnectIntegrationHub.WebService.Common;

namespace ConnectIntegrationHub.WebService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WebService : System.Web.Services.WebService
    {
        #region Public Properties

        public Service Service { get; set; }

        #endregion

        #region Public Construction

        public WebService()
        {
            Service = new Service(false);
        }

        #endregion

        #region Public Methods

        [WebMethod(true)]
        public void processDeploymentSynchronization(string deploymentSynchronizationId)
        {
            // A null or empty id skips the call, and a string that is not a GUID makes the Guid
            // constructor throw.
            if (!deploymentSynchronizationId.IsNullOrEmpty())
                new Service(true).processDeploymentSynchronization(new Guid(deploymentSynchronizationId));
        }

        [WebMethod(true)]
        public List<Microsoft.Xrm.Sdk.Entity> getEntityData(string entityName, string fieldNames, int recordCount, bool includeStateCode)
        {
            var entities = new List<Microsoft.Xrm.Sdk.Entity>();
            // A recordCount of 0 becomes null, so 0 passes no maximum, while 50 passes 50.
            int? maxRecordCount = recordCount != 0 ? recordCount : (int?)null;

            // Names are split on commas without trimming, so "name, city" yields "name" and "
            // city".
            if (!fieldNames.IsNullOrEmpty())
            {
                entities = Service.getEntityData(entityName, fieldNames.Split(',').ToList(), null, maxRecordCount, includeStateCode);
            }
            else
            {
                entities = Service.getEntityData(entityName, null, null, maxRecordCount, includeStateCode);
            }

            return entities;
        }

        #endregion

    }
}
