/*
 * Extends the base repository contract for LogSale records. It gives sales of one token id across
 * contract addresses, sales in a date window, and the latest sales by count, offset time, excluded
 * addresses and optional start, end and attributes filters. It also gives per-owner summaries over
 * a number of days back, paged by take and offset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.BusinessLogic.Transaction.Contracts;
using WelbeRex.Core.Infrastructure.Domain.V2.LogSales;

namespace WelbeRex.Core.Infrastructure.BusinessLogic.Contracts.IRepositories.V2
{
    public interface ILogSalesRepositoryV2 : IBaseRepositoryV2<LogSale>
    {
        Task<IEnumerable<LogSale>> GetSalesByTokenAsync(IEnumerable<string> contractAddresses, string tokenId);
        Task<IEnumerable<LogSaleOwnerSummaryModel>> GetTopRecentOwnersAsync(IEnumerable<string> contractAddresses, IEnumerable<string> excludeOwners, string ownerProperty, int daysBack, int take, int offset);
        Task<IEnumerable<LogSale>> GetLastAsync(int take, DateTime? offsetAt, IEnumerable<string> contractAddresses, IEnumerable<string> excludedAddresses, DateTime? startAt = null, DateTime? endAt = null, string attributes = null);
        Task<IEnumerable<LogSale>> GetAsync(IEnumerable<string> contractAddresses, DateTime fromDate, DateTime toDate);
        Task<IEnumerable<LogSale>> GetLastAsync(DateTime from);
    }
}
