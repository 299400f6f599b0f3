/*
 * Turns stored connection settings into an authenticated organization service proxy. The
 * constructor stores the settings and connects at once through getInternalService. That method
 * builds user credentials, gathers device credentials for OnLine installs, derives the endpoint
 * from OrganizationUri, and checks the link with a WhoAmI call before authenticating. The proxy is
 * cached in _Service and handed out by Service, which reconnects only while the cache is null.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Crm.Services.Utility;
using System.ServiceModel.Description;

using ConnectIntegrationHub.WebService.Common;

namespace ConnectIntegrationHub.WebService.CRM
{
    public class Configuration
    {
        /// <summary>
        /// Shared cache for the Service property, setService and the constructor; it stays null
        /// while OrganizationUri is empty.
        /// </summary>
        private IOrganizationService _Service = null;

        #region Properties

        public Guid Id { get; set; }
        public Guid? ApplicationId { get; set; }
        public InstallationTypes InstallationType { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string OrganizationUri { get; set; }
        /// <summary>
        /// Read only inside getInternalService. The constructor connects before this can be set, so
        /// a value here counts only from the next setService call.
        /// </summary>
        public string HomeUri { get; set; }

        public IOrganizationService Service
        {
            get
            {
                // With an empty OrganizationUri, every read retries and gets null again until the
                // address is filled in.
                if (_Service == null)
                {
                    _Service = getInternalService();
                }
                return _Service;
            }
            set
            {
                _Service = value;
            }
        } // Service

        #endregion 

        #region Constructors

        public Configuration(Guid id, string name, InstallationTypes installationType, string organizationUri, Guid? applicationId, string userName, string password)
        {
            Id = id;
            Name = name;
            InstallationType = installationType;
            OrganizationUri = organizationUri;
            ApplicationId = applicationId;
            UserName = userName;
            Password = password;

            // A bad address or a failed login therefore throws out of the constructor.
            setService();
        } // constructor

        /// <summary>
        /// Builds a fresh connection on every call and overwrites the cached one, for example after
        /// UserName, Password or HomeUri change.
        /// </summary>
        public void setService()
        {
            _Service = getInternalService();
        } // setService

        #endregion

        #region Methods

        private ClientCredentials getClientCredentials()
        {
            ClientCredentials userCredentials = new ClientCredentials();

            userCredentials.UserName.UserName = UserName;
            userCredentials.UserName.Password = Password;

            return userCredentials;
        } // getClientCredentials

        private IOrganizationService getInternalService()
        {
            if (OrganizationUri.IsNullOrEmpty())
            {
                return null;
            }

            IOrganizationService _service = null;
            OrganizationServiceProxy _serviceProxy = null;
            ClientCredentials userCredentials = getClientCredentials();
            ClientCredentials devicecredentials = null;

            //
            // Connect for Online applications
            if (InstallationType == InstallationTypes.OnLine)
            {
                //
                // Loading token from file
                try
                {
                    // Three device credential sources run in turn, each only if the previous one
                    // left devicecredentials null. Exceptions are swallowed so that the next
                    // source is tried, and if all fail the proxy is built without device
                    // credentials.
                    devicecredentials = DeviceIdManager.LoadOrRegisterDevice(userCredentials.UserName.UserName, userCredentials.UserName.Password);
                }
                catch
                {
                } // try

                if(devicecredentials == null)
                {
                    try
                    {
                        devicecredentials = DeviceIdManager.LoadDeviceCredentials();
                    }
                    catch
                    {
                    } // try
                }

                if(devicecredentials == null)
                {
                    // The last attempt is skipped entirely when no ApplicationId is configured.
                    if(ApplicationId != null)
                    {
                        try
                        {
                            devicecredentials = DeviceIdManager.RegisterDevice((Guid)ApplicationId);
                        }
                        catch
                        {
                        } // try
                    } // if
                } // if
            }  // if

            Uri homeUri = null;

            if (!String.IsNullOrEmpty(HomeUri))
            {
                homeUri = new Uri(HomeUri);
            } // if

            // Every '.crm.' in the address becomes '.api.crm.', and the fixed service path is
            // appended. UriKind.Absolute makes a relative address throw here.
            Uri organizationUri  = new Uri(OrganizationUri.Replace(".crm.", ".api.crm.")+"/XRMServices/2011/Organization.svc", UriKind.Absolute);

            _serviceProxy = new OrganizationServiceProxy(organizationUri, homeUri, userCredentials, devicecredentials);
            _service = _serviceProxy;

            // Initialize connection
            _service.Execute(new WhoAmIRequest());

            // Runs after the WhoAmI call above. The 24 hour timeout is set only after both have
            // finished, so it does not cover them.
            _serviceProxy.Authenticate();
            _serviceProxy.Timeout = TimeSpan.FromHours(24);

            return _service;
        } // getInternalService

        #endregion 

        #region Enums 

        /// <summary>
        /// Routines.getCRMInstallationType casts the configured integer straight to this enum, so 2
        /// selects OnLine and 1 selects OnPremise.
        /// </summary>
        public enum InstallationTypes
        {
            OnPremise = 1,
            OnLine = 2
        } // InstallationTypes 
        #endregion
    } // class
} // Namespace
