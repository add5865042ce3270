/*
 * Reads recorded sales from a MongoDB collection in two ways: filtered finds that return whole
 * LogSale documents, and an aggregation that totals sales per owner. GetLastAsync builds its
 * filter in a fixed order of private helpers, each taking the filter built so far and ANDing one
 * more condition onto it. The helpers compare against FilterDefinition.Empty so that a first
 * condition replaces the empty filter instead of being wrapped in an AND. GetTopRecentOwnersAsync
 * groups matching sales by a caller-chosen owner field and payment token, then ranks the groups by
 * summed USD price.
 */
using WelbeRex.Core.Infrastructure.BusinessLogic.Transaction.Contracts;
using WelbeRex.Core.Infrastructure.Domain.V2.LogSales;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.BusinessLogic.ExtensionMethods;
using WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2;
using MongoDB.Bson;

namespace WelbeRex.Core.Infrastructure.DocumentDB.Repositories
{
    /// <summary>
    /// All queries run against the Collection inherited from BaseRepositoryV2, built from the
    /// IDocumentDBContext passed to the constructor.
    /// </summary>
    public class LogSalesRepositoryV2 : BaseRepositoryV2<LogSale>, ILogSalesRepositoryV2
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogSalesRepositoryV2"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public LogSalesRepositoryV2(IDocumentDBContext context)
            : base(context)
        {

        }

        /// <summary>
        /// Gets the sales by token identifier asynchronous.
        /// </summary>
        /// <param name="contractAddresses">The contract addresses.</param>
        /// <param name="tokenId">The token identifier.</param>
        /// <returns></returns>
        public async Task<IEnumerable<LogSale>> GetSalesByTokenAsync(IEnumerable<string> contractAddresses, string tokenId)
        {
            // "Tokens.0.Address" tests only the first token's address, while "Tokens.TokenId"
            // matches any element of Tokens, so the two conditions may be met by different tokens
            // of the same sale.
            FilterDefinition<LogSale> filter = Builders<LogSale>.Filter.And(
                Builders<LogSale>.Filter.In("Tokens.0.Address", contractAddresses),
                Builders<LogSale>.Filter.Eq("Tokens.TokenId", tokenId)
            );

            return await Collection.Find(filter).ToListAsync();
        }

        /// <summary>
        /// Filters by any token's address, by a window of daysBack days and by excluded owners,
        /// then sums price, USD price and count per owner and payment token. An owner who paid in
        /// two tokens yields two rows.
        /// </summary>
        public async Task<IEnumerable<LogSaleOwnerSummaryModel>> GetTopRecentOwnersAsync(IEnumerable<string> contractAddresses, IEnumerable<string> excludeOwners, string ownerProperty, int daysBack, int take, int offset)
        {
            // With daysBack 0 or less, AddDateFilter adds no date condition and every matching
            // sale counts.
            FilterDefinition<LogSale> filter = 
                AddDateFilter(
                    Builders<LogSale>.Filter.In("Tokens.Address", contractAddresses), daysBack);

            // A sale is dropped if either its buyer or its seller is excluded, whichever field
            // ownerProperty groups on.
            filter = Builders<LogSale>.Filter.And(
                filter,
                Builders<LogSale>.Filter.Nin(sale => sale.Buyer, excludeOwners),
                Builders<LogSale>.Filter.Nin(sale => sale.Seller, excludeOwners)
            );

            // ownerProperty: use Buyer or Seller
            BsonDocument group = new BsonDocument
            {
                { "_id", new BsonDocument
                    {
                        { "Owner", "$" + ownerProperty },
                        { "PaymentToken", "$PaymentToken" },
                    }
                },
                { "sumUSD",  new BsonDocument("$sum", "$PriceUSDDoubleType") },
                { "sum",  new BsonDocument("$sum", "$PriceDoubleType") },
                { "count", new BsonDocument("$sum", 1) }
            };

            // Flattens the compound _id into Owner and PaymentToken and renames the sums so the
            // stage output binds to LogSaleOwnerSummaryModel.
            BsonDocument project = new BsonDocument
            {
                { "_id", 0 },
                { "Owner", "$_id.Owner" },
                { "VolumeUSD",  "$sumUSD" },
                { "Volume",  "$sum" },
                { "EventCount", "$count" },
                { "PaymentToken", "$_id.PaymentToken" },
            };

            // Sorting happens before paging, so offset 20 with take 10 returns the owners ranked
            // 21st to 30th by USD volume.
            return await
                this.Collection
                .Aggregate()
                .Match(filter)
                .Group(group)
                .Project<LogSaleOwnerSummaryModel>(project)
                .SortByDescending(model => model.VolumeUSD)
                .Skip(offset)
                .Limit(take)
                .ToListAsync();
        }

        /// <summary>
        /// Gets the last asynchronously.
        /// </summary>
        /// <param name="take">The take.</param>
        /// <param name="offsetAt">The offset at.</param>
        /// <param name="contractAddresses">The contract addresses.</param>
        /// <param name="excludedAddresses">The excluded addresses.</param>
        /// <param name="startAt"></param>
        /// <param name="endAt"></param>
        /// <returns></returns>
        public async Task<IEnumerable<LogSale>> GetLastAsync(int take, DateTime? offsetAt, IEnumerable<string> contractAddresses, IEnumerable<string> excludedAddresses, DateTime? startAt = null, DateTime? endAt = null, string attributes = null)
        {
            // An endAt at exactly midnight is read as a whole day: it becomes 23:59:59.999 of that
            // same day, so the inclusive upper bound covers the entire day.
            if (endAt != null && endAt.Value.TimeOfDay.ToString() == "00:00:00")
            {
                endAt = endAt.Value.AddDays(1).AddMilliseconds(-1);
            }
            
            // Conditions are added in order: before offsetAt, contract addresses, excluded
            // addresses, date range, then attributes.
            FilterDefinition<LogSale> filter = FilterDefinition<LogSale>.Empty;
            filter = AddDateLtFilter(offsetAt, filter);
            filter = AddContractAddressFilter(contractAddresses, filter);

            // The list is materialized once so Any and the later Nin filters do not enumerate the
            // caller's sequence twice.
            var addresses = excludedAddresses as string[] ?? excludedAddresses.ToArray();
            if (addresses.Any())
            {
                // Both exclusions are ANDed onto the filter built so far.
                filter = AddSellerAndBuyerExcludeAddressFilter(addresses, filter);
            }
            filter = AddDateGteLteFilter(startAt, endAt, filter);
            filter = AddAttributesFilter(attributes, filter);

            // Newest sales come first and at most take are returned.
            return await Collection.Find(filter).SortByDescending(sale => sale.TimeStamp).Limit(take).ToListAsync();
        }

        /// <summary>
        /// A null or empty attributes string adds nothing; otherwise the string is turned into
        /// key/value pairs by ToAttributesKeyValuePairList.
        /// </summary>
        private static FilterDefinition<LogSale> AddAttributesFilter(string attributes, FilterDefinition<LogSale> salesFilter)
        {
            if (string.IsNullOrEmpty(attributes))
            {
                return salesFilter;
            }
            
            return AddQueryAttributesFilter(attributes.ToAttributesKeyValuePairList(), salesFilter);
        }

        /// <summary>
        /// Each pair becomes an equality on "Tokens.Attributes." plus its key, and all pairs must
        /// hold: pairs (a, x) and (b, y) give And(Eq(Tokens.Attributes.a, x),
        /// Eq(Tokens.Attributes.b, y)). An empty list returns the filter unchanged.
        /// </summary>
        private static FilterDefinition<LogSale> AddQueryAttributesFilter(List<KeyValuePair<string, string>> attributes, FilterDefinition<LogSale> salesFilter)
        {
            if (!attributes.Any())
            {
                return salesFilter;
            }

            FilterDefinition<LogSale> attributeFilter = null;
            
            foreach (KeyValuePair<string, string> keyValuePair in attributes)
            {
                var propKey = "Tokens.Attributes." + keyValuePair.Key;
                var filter = Builders<LogSale>.Filter.Eq(propKey, keyValuePair.Value);

                attributeFilter = attributeFilter == null
                    ? filter
                    : Builders<LogSale>.Filter.And(attributeFilter, filter);
            }

            // When nothing was built before, the attribute filter stands alone rather than being
            // ANDed with the empty filter.
            salesFilter = salesFilter == FilterDefinition<LogSale>.Empty
                ? attributeFilter
                : Builders<LogSale>.Filter.And(salesFilter, attributeFilter);

            return salesFilter;

        }

        /// <summary>
        /// With both bounds the range is inclusive at each end; with one bound only that side is
        /// limited; with neither the filter comes back unchanged.
        /// </summary>
        private static FilterDefinition<LogSale> AddDateGteLteFilter(DateTime? startAt, DateTime? endAt, FilterDefinition<LogSale> salesFilter)
        {
            if (!startAt.HasValue && !endAt.HasValue)
            {
                return salesFilter;
            }

            var filter = FilterDefinition<LogSale>.Empty;

            if (startAt.HasValue && endAt.HasValue)
            {
                FilterDefinition<LogSale> gteFilter = Builders<LogSale>.Filter.Gte(sale => sale.TimeStamp, startAt);
                FilterDefinition<LogSale> lteFilter = Builders<LogSale>.Filter.Lte(sale => sale.TimeStamp, endAt);
                filter = Builders<LogSale>.Filter.And(gteFilter, lteFilter);
            }
            else if (startAt.HasValue)
            {
                filter = Builders<LogSale>.Filter.Gte(sale => sale.TimeStamp, startAt);
            }
            else if (endAt.HasValue)
            {
                filter = Builders<LogSale>.Filter.Lte(sale => sale.TimeStamp, endAt);
            }

            salesFilter = salesFilter == FilterDefinition<LogSale>.Empty
                ? filter
                : Builders<LogSale>.Filter.And(salesFilter, filter);

            return salesFilter;
        }

        /// <summary>
        /// Null or empty exclusions leave the filter unchanged; otherwise sales whose seller or
        /// buyer is in the list are removed.
        /// </summary>
        private static FilterDefinition<LogSale> AddSellerAndBuyerExcludeAddressFilter(IEnumerable<string> excludeAddress, FilterDefinition<LogSale> salesFilter)
        {
            if (excludeAddress == null || !excludeAddress.Any())
            {
                return salesFilter;
            }

            FilterDefinition<LogSale> sellerFilter =
                Builders<LogSale>.Filter.Nin(sale => sale.Seller, excludeAddress);

            salesFilter = salesFilter == FilterDefinition<LogSale>.Empty
                ? sellerFilter
                : Builders<LogSale>.Filter.And(salesFilter, sellerFilter);

            FilterDefinition<LogSale> buyerFilter =
                Builders<LogSale>.Filter.Nin(sale => sale.Buyer, excludeAddress);

            return salesFilter == FilterDefinition<LogSale>.Empty
                ? salesFilter
                : Builders<LogSale>.Filter.And(salesFilter, buyerFilter);
        }

        /// <summary>
        /// Keeps sales strictly older than offsetAt. Since GetLastAsync sorts newest first, passing
        /// the TimeStamp of the previous page's last sale returns the next page; a null offsetAt,
        /// as for the first page, adds nothing.
        /// </summary>
        private static FilterDefinition<LogSale> AddDateLtFilter(DateTime? offsetAt, FilterDefinition<LogSale> salesFilter)
        {
            if (!offsetAt.HasValue)
            {
                return salesFilter;
            }

            FilterDefinition<LogSale> filter = Builders<LogSale>.Filter.Lt(sale => sale.TimeStamp, offsetAt);

            salesFilter = salesFilter == FilterDefinition<LogSale>.Empty
                ? filter
                : Builders<LogSale>.Filter.And(salesFilter, filter);

            return salesFilter;
        }

        /// <summary>
        /// Gets the asynchronous.
        /// </summary>
        /// <param name="contractAddresses">The contract addresses.</param>
        /// <param name="fromDate">From date.</param>
        /// <param name="toDate">To date.</param>
        /// <returns></returns>
        public async Task<IEnumerable<LogSale>> GetAsync(IEnumerable<string> contractAddresses, DateTime fromDate, DateTime toDate)
        {
            // The lower bound is inclusive and the upper bound exclusive, so consecutive windows
            // that share a boundary count no sale twice.
            FilterDefinition<LogSale> fromDateFilter = Builders<LogSale>.Filter.Gte(sale => sale.TimeStamp, fromDate);
            FilterDefinition<LogSale> toDateFilter = Builders<LogSale>.Filter.Lt(sale => sale.TimeStamp, toDate);
            FilterDefinition<LogSale> dateFilter = Builders<LogSale>.Filter.And(fromDateFilter, toDateFilter);

            FilterDefinition<LogSale> filter = AddContractAddressFilter(contractAddresses, dateFilter);

            // Returns an enumerable over the driver's cursor rather than a list built with
            // ToListAsync.
            return Collection.Find(filter).ToEnumerable();
        }

        /// <summary>
        /// Sales exactly at from are excluded, because the comparison is strictly greater.
        /// </summary>
        public async Task<IEnumerable<LogSale>> GetLastAsync(DateTime from)
        {
            var filter = Builders<LogSale>.Filter.Gt(sale => sale.TimeStamp, from);
            return Collection.Find(filter).ToEnumerable();
        }

        /// <summary>
        /// The window is measured from the current UTC time at the call: daysBack 7 keeps sales
        /// from the last seven days, down to the same time of day.
        /// </summary>
        private static FilterDefinition<LogSale> AddDateFilter(FilterDefinition<LogSale> salesFilter, int daysBack)
        {
            DateTime fromDate = DateTime.UtcNow.AddDays(-daysBack);

            if (daysBack > 0)
            {
                FilterDefinition<LogSale> filter = Builders<LogSale>.Filter.Gte(sale => sale.TimeStamp, fromDate);

                return salesFilter == FilterDefinition<LogSale>.Empty
                    ? filter
                    : Builders<LogSale>.Filter.And(salesFilter, filter);
            }

            return salesFilter;
        }

        /// <summary>
        /// Adds the contract address filter.
        /// </summary>
        /// <param name="addresses">The addresses.</param>
        /// <param name="salesFilter">The sales filter.</param>
        /// <returns></returns>
        private static FilterDefinition<LogSale> AddContractAddressFilter(IEnumerable<string> addresses, FilterDefinition<LogSale> salesFilter)
        {
            // Null means no address restriction. An empty list still builds an $in with no values,
            // which matches no sale.
            if (addresses == null)
            {
                return salesFilter;
            }

            // The field path has no index, so a sale matches when any element of its Tokens array
            // has one of the addresses.
            FilterDefinition<LogSale> filter =
                Builders<LogSale>.Filter.In("Tokens.Address", addresses);

            return salesFilter == FilterDefinition<LogSale>.Empty
                ? filter
                : Builders<LogSale>.Filter.And(salesFilter, filter);
        }
    }
}
