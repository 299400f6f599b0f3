// Stand-in for the Dynamics CRM SDK's Microsoft.Xrm.Sdk namespace (see README): only the members that
// ConnectIntegrationHub.WebService calls, with the real SDK's names and signatures.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Xrm.Sdk
{
    /// <summary>
    /// Gives the SDK types their real names and signatures; the record types are marked
    /// Serializable so that the proxy's BinaryFormatter can keep them in the org file.
    /// </summary>
    public interface IOrganizationService
    {
        Guid Create(Entity entity);
        void Update(Entity entity);
        void Delete(string entityName, Guid id);
        OrganizationResponse Execute(OrganizationRequest request);
        EntityCollection RetrieveMultiple(Query.QueryBase query);
    }

    [Serializable]
    public class Entity
    {
        public Entity()
        {
            Attributes = new AttributeCollection();
        }

        public Entity(string entityName) : this()
        {
            LogicalName = entityName;
        }

        public string LogicalName { get; set; }
        public Guid Id { get; set; }
        public AttributeCollection Attributes { get; set; }
    }

    [Serializable]
    public class AttributeCollection : Collection<KeyValuePair<string, object>>
    {
        public bool Contains(string key)
        {
            return this.Any(pair => pair.Key == key);
        }

        public void Add(string key, object value)
        {
            if (Contains(key))
            {
                throw new ArgumentException("An attribute with the key '" + key + "' has already been added.");
            }
            Add(new KeyValuePair<string, object>(key, value));
        }

        public object this[string key]
        {
            get
            {
                foreach (KeyValuePair<string, object> pair in this)
                {
                    if (pair.Key == key)
                    {
                        return pair.Value;
                    }
                }
                throw new KeyNotFoundException("The attribute '" + key + "' was not found.");
            }
            set
            {
                for (int index = 0; index < Count; index++)
                {
                    if (this[index].Key == key)
                    {
                        this[index] = new KeyValuePair<string, object>(key, value);
                        return;
                    }
                }
                Add(key, value);
            }
        }
    }

    [Serializable]
    public class EntityReference
    {
        public EntityReference(string logicalName, Guid id)
        {
            LogicalName = logicalName;
            Id = id;
        }

        public string LogicalName { get; set; }
        public Guid Id { get; set; }
    }

    public class EntityCollection
    {
        public EntityCollection()
        {
            Entities = new Collection<Entity>();
        }

        public Collection<Entity> Entities { get; private set; }
        public bool MoreRecords { get; set; }
        public string PagingCookie { get; set; }
    }

    [Serializable]
    public class OptionSetValue
    {
        public OptionSetValue(int value)
        {
            Value = value;
        }

        public int Value { get; set; }
    }

    [Serializable]
    public class Money
    {
        public decimal Value { get; set; }
    }

    public class Label
    {
        public LocalizedLabel UserLocalizedLabel { get; set; }
    }

    public class LocalizedLabel
    {
        public string Label { get; set; }
    }

    /// <summary>
    /// The SDK's request and response classes carry a RequestName and Parameters or Results
    /// collections; these stubs are empty, so only the request's type tells the proxy what to do.
    /// </summary>
    public class OrganizationRequest
    {
    }

    public class OrganizationResponse
    {
    }
}
