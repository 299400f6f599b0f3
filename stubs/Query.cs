// Stand-in for the Dynamics CRM SDK's Microsoft.Xrm.Sdk.Query namespace (see README): only the members that
// ConnectIntegrationHub.WebService calls, with the real SDK's names and signatures.
using System.Collections.ObjectModel;

namespace Microsoft.Xrm.Sdk.Query
{
    public abstract class QueryBase
    {
    }

    public sealed class QueryExpression : QueryBase
    {
        public QueryExpression(string entityName)
        {
            EntityName = entityName;
            ColumnSet = new ColumnSet();
            Criteria = new FilterExpression();
            PageInfo = new PagingInfo();
        }

        public string EntityName { get; set; }
        public ColumnSet ColumnSet { get; set; }
        public FilterExpression Criteria { get; set; }
        public PagingInfo PageInfo { get; set; }
        public int? TopCount { get; set; }
    }

    public sealed class ColumnSet
    {
        public ColumnSet(params string[] columns)
        {
            Columns = new Collection<string>(columns);
        }

        public bool AllColumns { get; set; }
        public Collection<string> Columns { get; private set; }
    }

    public sealed class FilterExpression
    {
        public FilterExpression()
        {
            Conditions = new Collection<ConditionExpression>();
        }

        public Collection<ConditionExpression> Conditions { get; private set; }
    }

    public sealed class ConditionExpression
    {
        public ConditionExpression()
        {
            Values = new Collection<object>();
        }

        public string AttributeName { get; set; }
        public ConditionOperator Operator { get; set; }
        public Collection<object> Values { get; private set; }
    }

    /// <summary>
    /// This stub defines only Equal, while the SDK's ConditionOperator has many more operators;
    /// Equal is 0 in both.
    /// </summary>
    public enum ConditionOperator
    {
        Equal = 0
    }

    public sealed class PagingInfo
    {
        public int Count { get; set; }
        public int PageNumber { get; set; }
        public string PagingCookie { get; set; }
        public bool ReturnTotalRecordCount { get; set; }
    }
}
