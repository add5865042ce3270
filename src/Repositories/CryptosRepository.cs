/*
 * Builds MongoDB filters and aggregation pipelines over the token collection and runs them through
 * the inherited Collection and GetAllAsync members. The simple lookups combine equality, $in and
 * date-range filters. The owner listing pages build one shared filter from contract name, owners,
 * attribute equalities and an optional prefix search, and both CountAsync and the paged query
 * reuse it. The GetCryptoFilterAttributesAsync overloads group matching tokens by chosen attribute
 * fields, so each distinct combination of values comes back as one flat dictionary.
 */
using WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2;
using WelbeRex.Core.Infrastructure.DocumentDB.Helpers;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;
using WelbeRex.Core.Infrastructure.Domain.OwnerCollections;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.BusinessLogic.ExtensionMethods;

namespace WelbeRex.Core.Infrastructure.DocumentDB.Repositories
{
    public class CryptosRepository : BaseRepositoryV2<Crypto>, ICryptosRepository
    {
        public CryptosRepository(IDocumentDBContext documentDbContext) : base(documentDbContext)
        {

        }

        /// <summary>
        /// The attributes string is parsed by ToAttributesList, and each resulting filter is ANDed
        /// with the contract-name match. Paging is applied as Skip(offset) then Limit(limit) on the
        /// combined filter.
        /// </summary>
        public Task<List<Crypto>> GetAllByContractName(string name,int limit,int offset,string attributes)
        {
            var filters = new List<FilterDefinition<Crypto>>();
            filters.Add(Builders<Crypto>.Filter.Where(crypto => crypto.ContractName == name));
            
            if (!string.IsNullOrEmpty(attributes))
            {
                var attributeFilters = FiltersHelper<Crypto>.GetFiltersFromAttributesList(attributes.ToAttributesList());
                filters.AddRange(attributeFilters);
            }

            return Collection.Find(Builders<Crypto>.Filter.And(filters))
                .Skip(offset)
                .Limit(limit)
                .ToListAsync();
        }

        public Task<List<Crypto>> GetAllByContractAddress(string address)
        {
             var filter = Builders<Crypto>.Filter.Eq(crypto => crypto.Address, address);
            return Collection.Find(filter).ToListAsync();
        }

        /// <summary>
        /// Matches tokens whose Address is any of the given addresses and whose TokenId equals
        /// tokenId. An empty address list matches nothing under $in.
        /// </summary>
        public Task<List<Crypto>> GetByContractAddressAndTokenId(IEnumerable<string> addresses,string tokenId)
        {
             var filters = new List<FilterDefinition<Crypto>>();

            filters.Add(Builders<Crypto>.Filter.In(crypto => crypto.Address, addresses));
            filters.Add(Builders<Crypto>.Filter.Eq(crypto => crypto.TokenId, tokenId));
                
            var filter = Builders<Crypto>.Filter.And(filters);
            
            return Collection.Find(filter).ToListAsync();
        }

        /// <summary>
        /// The date range is half-open: a token minted exactly at fromDate is included, and one
        /// minted exactly at toDate is not. Consecutive ranges such as [T, T+1d) and [T+1d, T+2d)
        /// therefore never return the same token twice.
        /// </summary>
        public Task<List<Crypto>> GetAsync(List<string> contractAddresses, DateTime fromDate, DateTime toDate)
        {
            var fromDateFilter = Builders<Crypto>.Filter.Gte(crypto => crypto.MintedTimeStamp, fromDate);
            var toDateFilter = Builders<Crypto>.Filter.Lt(crypto => crypto.MintedTimeStamp, toDate);
            var dateFilter = Builders<Crypto>.Filter.And(fromDateFilter,toDateFilter);
            var filter = AddContractAddressFilter(contractAddresses, dateFilter);
            return Collection.Find(filter).ToListAsync();
        }

        /// <summary>
        /// Groups by an _id document whose fields map each attribute name to
        /// "$Attributes.&lt;name&gt;", so each distinct value combination becomes one group. The
        /// projection then lifts "$_id.&lt;name&gt;" back to a top-level field and drops _id. For
        /// example, attributes ["Color","Size"] could yield {Color:"Red", Size:"L"}. A duplicate
        /// name in attributes makes ToDictionary throw before any query runs.
        /// </summary>
        public Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses,List<string> attributes)
        {
            var filter = Builders<Crypto>.Filter.In(crypto => crypto.Address, addresses);
             var replacements = attributes.ToDictionary(s => s, s => "$Attributes." + s);
            var group = new BsonDocument("_id", new BsonDocument(replacements));

            var attributeDict = attributes.ToDictionary(s => s, s => "$_id." + s);
            var project = new BsonDocument(attributeDict);
            project.Add(new BsonElement("_id", false));

            return Collection.Aggregate().Match(filter)
            .Group(group)
            .Project<Dictionary<string,string>>(project)
            .ToListAsync();


        }

        public Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses, List<string> ownerAddresses, List<string> attributes, IDictionary<string, string> queryAttributes)
        {
           var filters = new List<FilterDefinition<Crypto>>();
            filters.Add(Builders<Crypto>.Filter.In(crypto => crypto.Address, addresses));
            filters.Add(Builders<Crypto>.Filter.In(crypto => crypto.Owner, ownerAddresses));

            // A query attribute whose key is also being grouped is not filtered on. A menu for
            // that attribute therefore still lists all of its values that the other selections
            // allow.
            filters.AddRange(queryAttributes.Where(pair => !attributes.Contains(pair.Key))
                .Select(queryAttribute => Builders<Crypto>.Filter.Eq(crypto => crypto.Attributes[queryAttribute.Key],
                    queryAttribute.Value)));

            var filter = Builders<Crypto>.Filter.And(filters);

            var replacements = attributes.ToDictionary(s => s, s => "$Attributes." + s);
            var group = new BsonDocument("_id", new BsonDocument(replacements));

            var attributeDict = attributes.ToDictionary(s => s, s => "$_id." + s);
            var project = new BsonDocument(attributeDict);
            project.Add(new BsonElement("_id", false));

            return Collection.Aggregate().Match(filter)
            .Group(group)
            .Project<Dictionary<string, string>>(project)
            .ToListAsync();
        }

        public Task<List<Dictionary<string, string>>> GetCryptoFilterAttributesAsync(List<string> addresses, List<string> attributes, IDictionary<string, string> queryAttributes)
        {
            var filters = new List<FilterDefinition<Crypto>>();
            filters.Add(Builders<Crypto>.Filter.In(crypto => crypto.Address, addresses));

            // The "IsBurnt" key becomes an equality filter on Owner against the fixed constant,
            // and it is removed from the caller's dictionary. The removal happens before the loop
            // below, so the key is never matched as an ordinary attribute. Callers see their
            // dictionary changed afterwards.
            if (queryAttributes.ContainsKey("IsBurnt"))
            {
                filters.Add(Builders<Crypto>.Filter.Eq(crypto => crypto.Owner, "0x0000000000000000000000000000000000000000"));
                queryAttributes.Remove("IsBurnt");
            }

            filters.AddRange(queryAttributes.Where(pair => !attributes.Contains(pair.Key))
                .Select(queryAttribute => Builders<Crypto>.Filter.Eq(crypto => crypto.Attributes[queryAttribute.Key],
                    queryAttribute.Value)));

            var filter = Builders<Crypto>.Filter.And(filters);

            var replacements = attributes.ToDictionary(s => s, s => "$Attributes." + s);
            var group = new BsonDocument("_id", new BsonDocument(replacements));

            var attributeDict = attributes.ToDictionary(s => s, s => "$_id." + s);
            var project = new BsonDocument(attributeDict);
            project.Add(new BsonElement("_id", false));

            return Collection.Aggregate().Match(filter)
            .Group(group)
            .Project<Dictionary<string, string>>(project)
            .ToListAsync();
        }

        public async Task<List<Crypto>> GetOwnerCollectionAsync(List<string> addresses, List<string> ownerAddresses, IDictionary<string, string> attributes)
        {
            // The foreach below gives each iteration a fresh attribute variable, so each lambda
            // captures its own key/value pair. Every pair adds an equality condition on that
            // attribute through PredicateBuilder.And.
            Expression<Func<Crypto,bool>> expression = PredicateBuilder.Create<Crypto>(crypto => addresses.Contains(crypto.Address)
                && ownerAddresses.Contains(crypto.Owner));
            foreach (var attribute in attributes)
            {                
                expression = PredicateBuilder.And<Crypto>(expression, crypto => crypto.Attributes[attribute.Key] == attribute.Value);
            }
            return await GetAllAsync(expression);
        }

        /// <summary>
        /// This uses the same filter as the paged GetOwnerCollectionAsync, so the count matches the
        /// total that its pages cover. Any change to GetOwnerCollectionFilter affects both methods.
        /// </summary>
        public Task<long> CountAsync(GetOwnerCollectionModel model)
        {
            var filter = GetOwnerCollectionFilter(model);
            return Collection.Find(filter).CountAsync();
        }

        public async Task<List<Crypto>> GetOwnerCollectionAsync(GetOwnerCollectionModel getOwnerCollectionModel)
        {
            var filter = GetOwnerCollectionFilter(getOwnerCollectionModel);

            IFindFluent<Crypto,Crypto> queryable = Collection.Find(filter);
            // Without a SortField, results sort newest Id first, with the "Season" ranking's Rank
            // ascending as a tiebreaker. The sort is applied before Skip and Limit so that pages
            // follow that order.
            queryable = !string.IsNullOrEmpty(getOwnerCollectionModel.SortField) ?
                AddSortListings(getOwnerCollectionModel, queryable) :
                queryable.SortByDescending(listing => listing.Id)
                    .ThenBy(listing => listing.Rankings["Season"].Rank);
            return await queryable.Skip(getOwnerCollectionModel.Skip)
                    .Limit(getOwnerCollectionModel.Take)
                    .ToListAsync();
        }

        /// <summary>
        /// A null list leaves the filter unchanged, which means no address restriction. A single
        /// address uses Eq and longer lists use $in.
        /// </summary>
        private static FilterDefinition<Crypto> AddContractAddressFilter(List<string> addresses, FilterDefinition<Crypto> cryptoFilter)
        {
            if (addresses == null)
            {
                return cryptoFilter;
            }

            FilterDefinition<Crypto> filter = addresses.Count == 1 ?
                Builders<Crypto>.Filter.Eq(crypto => crypto.Address, addresses[0]) :
                Builders<Crypto>.Filter.In(crypto => crypto.Address, addresses);

            // When the incoming filter is the Empty filter, it is replaced rather than wrapped in
            // an And.
            return cryptoFilter != FilterDefinition<Crypto>.Empty ?
                Builders<Crypto>.Filter.And(cryptoFilter, filter) :
                filter;
        }
        
        /// <summary>
        /// The steps are applied in order: contract name and owner membership first, then attribute
        /// equalities, then the optional prefix search. Each step returns either the filter
        /// unchanged or that filter ANDed with new conditions.
        /// </summary>
        private static FilterDefinition<Crypto> GetOwnerCollectionFilter(GetOwnerCollectionModel model)
        {
            var filter = Builders<Crypto>.Filter
                .Where(crypto => crypto.ContractName == model.ContractName && model.OwnerAddresses.Contains(crypto.Owner));
            filter = AddQueryAttributesFilter(model.AttributesQuery, filter);
            filter = AddSearchFilter(model, filter);
            return filter;
        }

        private static FilterDefinition<Crypto> AddQueryAttributesFilter(
            IDictionary<string, string> attributesQuery,
            FilterDefinition<Crypto> cryptoFilter)
        {
            // With a null or empty query, the filter is returned as-is, so filterQuery is never
            // left null on the paths below.
            if (attributesQuery == null || attributesQuery.Count == 0)
            {
                return cryptoFilter;
            }
            FilterDefinition<Crypto> filterQuery = null;
            
            foreach (var attributeQuery in attributesQuery)
            {
                var aggregateFilter = Builders<Crypto>.Filter.Eq(
                    crypto => crypto.Attributes[attributeQuery.Key],
                    attributeQuery.Value);
                // Each pair is ANDed onto the previous ones. For example, {Color:"Red", Size:"L"}
                // requires both values on the same token.
                filterQuery = filterQuery == null ? 
                    aggregateFilter : 
                    Builders<Crypto>.Filter.And(filterQuery, aggregateFilter);
            }
            cryptoFilter = cryptoFilter != FilterDefinition<Crypto>.Empty ? 
                Builders<Crypto>.Filter.And(cryptoFilter, filterQuery) : 
                filterQuery;
            return cryptoFilter;
        }

        private static FilterDefinition<Crypto> AddSearchFilter(GetOwnerCollectionModel model, FilterDefinition<Crypto> cryptoFilter)
        {
            // The search applies only when there is non-blank text and a non-empty list of
            // attributes to search in.
            if (string.IsNullOrWhiteSpace(model.SearchQuery) || model.Attributes == null || model.Attributes.Count == 0)
            {
                return cryptoFilter;
            }
            FilterDefinition<Crypto> filterQuery = null;

            foreach (var attribute in model.Attributes)
            {
                // Regex.Escape makes characters such as "." or "(" in the query match literally,
                // and the "^" anchor limits matches to values that start with the query. For
                // example, "dr" matches "Dragon" but not "Hydra".
                var aggregateFilter = Builders<Crypto>.Filter.Regex(
                    crypto => crypto.Attributes[attribute], 
                        RegularExpressionBuilder.CreateIgnoreCase($"^{Regex.Escape(model.SearchQuery)}.*"));
                // The attribute conditions are ORed, so a token matches when any one listed
                // attribute starts with the query. That OR group as a whole is then ANDed onto the
                // filter.
                filterQuery = filterQuery == null ? 
                    aggregateFilter : 
                    Builders<Crypto>.Filter.Or(filterQuery, aggregateFilter);
            }
            cryptoFilter = cryptoFilter != FilterDefinition<Crypto>.Empty ? 
                Builders<Crypto>.Filter.And(cryptoFilter, filterQuery) : 
                filterQuery;
            return cryptoFilter;
        }

        private static IFindFluent<Crypto, Crypto> AddSortListings(GetOwnerCollectionModel getModel, IFindFluent<Crypto, Crypto> queryable)
        {
            // Only the exact lowercase string "asc" gives ascending order; any other SortDir
            // value, including null, sorts descending. SortField is used as a raw document field
            // path.
            SortDefinition<Crypto> sortDefinition = getModel.SortDir == "asc" ?
                Builders<Crypto>.Sort.Ascending(getModel.SortField) :
                Builders<Crypto>.Sort.Descending(getModel.SortField);
            // SortKey, when present, is an ascending secondary key that orders tokens sharing the
            // same SortField value.
            if (!string.IsNullOrEmpty(getModel.SortKey))
            {
                sortDefinition = sortDefinition.Ascending(getModel.SortKey);
            }
            return queryable.Sort(sortDefinition);
        }
    }
}
