/*
 * Describes one owner-collection query over a contract's tokens. It holds the contract name, owner
 * addresses, attribute filters, a search text, sort settings, and Skip and Take for paging. The
 * example program sets only ContractName, OwnerAddresses and Take.
 */
using System.Collections.Generic;

namespace WelbeRex.Core.Infrastructure.Domain.OwnerCollections
{
    public class GetOwnerCollectionModel
    {
        public string ContractName { get; set; }

        public List<string> OwnerAddresses { get; set; }

        public IDictionary<string, string> AttributesQuery { get; set; }

        public string SearchQuery { get; set; }

        /// <summary>
        /// The attributes that SearchQuery is matched against.
        /// </summary>
        public List<string> Attributes { get; set; }

        public string SortField { get; set; }

        public string SortDir { get; set; }

        public string SortKey { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }
    }
}
