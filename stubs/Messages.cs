// Stand-in for the Dynamics CRM SDK's request and response messages (Microsoft.Xrm.Sdk.Messages and
// Microsoft.Crm.Sdk.Messages, see README): only the members that ConnectIntegrationHub.WebService calls,
// with the real SDK's names and signatures. OrganizationServiceProxy.Execute answers them.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace Microsoft.Xrm.Sdk.Messages
{
    public sealed class RetrieveAttributeRequest : OrganizationRequest
    {
        public string EntityLogicalName { get; set; }
        public string LogicalName { get; set; }
        public bool RetrieveAsIfPublished { get; set; }
    }

    public sealed class RetrieveAttributeResponse : OrganizationResponse
    {
        public AttributeMetadata AttributeMetadata { get; internal set; }
    }
}

namespace Microsoft.Crm.Sdk.Messages
{
    public sealed class WhoAmIRequest : OrganizationRequest
    {
    }

    public sealed class ExportSolutionRequest : OrganizationRequest
    {
        public string SolutionName { get; set; }
        public bool Managed { get; set; }
    }

    public sealed class ExportSolutionResponse : OrganizationResponse
    {
        public byte[] ExportSolutionFile { get; internal set; }
    }

    public sealed class ImportSolutionRequest : OrganizationRequest
    {
        public byte[] CustomizationFile { get; set; }
    }
}
