// Stand-in for the Dynamics CRM SDK's Microsoft.Xrm.Sdk.Metadata namespace (see README): only the members that
// ConnectIntegrationHub.WebService calls, with the real SDK's names and signatures.
using System.Collections.ObjectModel;

namespace Microsoft.Xrm.Sdk.Metadata
{
    public abstract class AttributeMetadata
    {
    }

    public sealed class PicklistAttributeMetadata : AttributeMetadata
    {
        public OptionSetMetadata OptionSet { get; set; }
    }

    public sealed class OptionSetMetadata
    {
        public OptionSetMetadata()
        {
            Options = new Collection<OptionMetadata>();
        }

        public Collection<OptionMetadata> Options { get; private set; }
    }

    public sealed class OptionMetadata
    {
        public Label Label { get; set; }
        public int? Value { get; set; }
    }
}
