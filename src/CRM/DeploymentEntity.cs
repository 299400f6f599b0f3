/*
 * Plain serializable record giving an entity name, an order, excluded attributes as one string and
 * a Create or Update action, tied to a DeploymentSynchronizationId. The empty constructor lets
 * serializers and object initializers fill properties afterwards.
 */
using System;

namespace ConnectIntegrationHub.WebService.CRM
{
    [Serializable]
    public class DeploymentEntity 
    {
        #region Properties

        public Guid DeploymentSynchronizationId { get; set; }
        /// <summary>
        /// Nullable, but the full constructor always sets it from a plain int, so only the empty
        /// constructor leaves it null.
        /// </summary>
        public int?  Order { get; set; }
        public string Name { get; set; }
        public string ExcludedAttributes  { get; set; }
        public Actions Action  { get; set; }

        #endregion

        #region Constructors 

        public DeploymentEntity()
        {
        }

        public DeploymentEntity(Guid deploymentSynchronizationId, int order, string name, string excludedAttributes, Actions action)
        {
            DeploymentSynchronizationId = deploymentSynchronizationId;
            Order = order;
            Name = name;
            ExcludedAttributes = excludedAttributes;
            Action = action;
        }

        #endregion 

        #region Enums

        /// <summary>
        /// Values start at 1, so a default-constructed entity holds Action 0, which matches neither
        /// member.
        /// </summary>
        public enum Actions
        {
            Create = 1,
            Update = 2
        } // Actions 

        #endregion 
    } // Class DeploymentEntity
} // Namespace
