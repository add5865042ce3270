using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.DocumentDB.Repositories;
using WelbeRex.Core.Infrastructure.Domain.V2.LogSales;
using Xunit;
using static DocumentDB.Tests.StandIn;

namespace DocumentDB.Tests
{
    public class LogSalesRepositoryV2Tests
    {
        private static readonly DateTime Day = new DateTime(2024, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        private static readonly string[] Contract = { "0xc1" };
        private static readonly string[] Banned = { "0xbanned" };
        private readonly LogSalesRepositoryV2 _sales = new LogSalesRepositoryV2(NewContext());

        // The first token's id names each sale.
        private static string[] Names(IEnumerable<LogSale> sales)
        {
            return sales.Select(sale => sale.Tokens[0].TokenId).ToArray();
        }

        private static LogSale WithToken(LogSale sale, string address, string tokenId)
        {
            sale.Tokens.Add(new LogSaleToken { Address = address, TokenId = tokenId });
            return sale;
        }

        [Fact]
        public async Task GetSalesByToken_FirstTokenAddressAndAnyTokenId()
        {
            await _sales.AddAsync(new[]
            {
                Sale("1", Day, address: "0xa"), Sale("1", Day, address: "0xb"), WithToken(Sale("2", Day, address: "0xb"), "0xa", "1"),
                WithToken(Sale("2", Day, address: "0xa", buyer: "0xmatch"), "0xb", "1"), Sale("2", Day, address: "0xa")
            });

            var found = (await _sales.GetSalesByTokenAsync(new[] { "0xa" }, "1")).ToList();
            Assert.Equal(new[] { "0xb1", "0xmatch" }, found.Select(sale => sale.Buyer));
        }

        [Fact]
        public async Task GetTopRecentOwners_SumsPerOwnerAndPaymentToken_RankedByUsd()
        {
            var now = DateTime.UtcNow;
            await _sales.AddAsync(new[]
            {
                Sale("1", now.AddDays(-1), usd: 100), Sale("2", now.AddDays(-2), usd: 300), Sale("3", now.AddDays(-1), usd: 50, paymentToken: "USDC"),
                Sale("4", now.AddDays(-1), buyer: "0xb2", usd: 500), Sale("5", now.AddDays(-10), buyer: "0xb3", usd: 1000),
                Sale("6", now.AddDays(-1), buyer: "0xb4", seller: "0xbanned", usd: 2000), Sale("7", now.AddDays(-1), buyer: "0xbanned", usd: 3000),
                Sale("8", now.AddDays(-1), buyer: "0xb5", usd: 4000, address: "0xother")
            });

            async Task<string[]> Top(int daysBack, int take, int offset) =>
                (await _sales.GetTopRecentOwnersAsync(Contract, Banned, "Buyer", daysBack, take, offset))
                .Select(row => $"{row.Owner} {row.PaymentToken} {row.VolumeUSD} {row.Volume} {row.EventCount}").ToArray();
            Assert.Equal(new[] { "0xb2 ETH 500 0.5 1", "0xb1 ETH 400 0.4 2", "0xb1 USDC 50 0.05 1" }, await Top(7, 10, 0));
            Assert.Equal(new[] { "0xb1 ETH 400 0.4 2" }, await Top(7, 1, 1));
            Assert.Equal("0xb3 ETH 1000 1 1", (await Top(0, 1, 0)).Single());
        }

        [Fact]
        public async Task GetLast_NewestFirst_PagedAndFiltered()
        {
            await _sales.AddAsync(new[]
            {
                Sale("A", Day.AddHours(1)), Sale("B", Day.AddHours(5), attributes: "Color:Blue"), Sale("C", Day.AddDays(1).AddSeconds(-0.5)),
                Sale("D", Day.AddDays(1).AddHours(1)), Sale("E", Day.AddHours(2), buyer: "0xbanned"), Sale("F", Day.AddHours(3), seller: "0xbanned"),
                Sale("G", Day.AddHours(4), address: "0xother"), Sale("H", Day.AddDays(-1))
            });
            var later = Day.AddDays(10);

            Assert.Equal(new[] { "D", "C", "B" }, Names(await _sales.GetLastAsync(3, later, Contract, new string[0])));
            // The first page has no offset; the exclusions still hold when they are the first condition.
            Assert.Equal(new[] { "D", "C", "B", "G", "A", "H" }, Names(await _sales.GetLastAsync(10, null, null, Banned)));
            Assert.Equal(new[] { "B", "A", "H" }, Names(await _sales.GetLastAsync(10, Day.AddDays(1).AddSeconds(-0.5), Contract, Banned)));
            // An endAt at midnight covers that whole day.
            Assert.Equal(new[] { "C", "B", "G", "A" }, Names(await _sales.GetLastAsync(10, later, null, Banned, Day, Day)));
            Assert.Equal(new[] { "A", "H" }, Names(await _sales.GetLastAsync(10, later, Contract, Banned, null, Day.AddHours(1))));
            Assert.Equal(new[] { "D", "C", "A" }, Names(await _sales.GetLastAsync(10, later, Contract, Banned, Day, null, "Color:Red")));
        }

        [Fact]
        public async Task GetInHalfOpenWindow_AndGetLastStrictlyAfter()
        {
            await _sales.AddAsync(new[]
            {
                Sale("at-from", Day), Sale("inside", Day.AddHours(1)), Sale("at-to", Day.AddDays(1)),
                Sale("before", Day.AddMilliseconds(-1)), Sale("elsewhere", Day.AddHours(2), address: "0xother")
            });

            Assert.Equal(new[] { "at-from", "inside" }, Names(await _sales.GetAsync(Contract, Day, Day.AddDays(1))));
            Assert.Equal(new[] { "inside", "at-to", "elsewhere" }, Names(await _sales.GetLastAsync(Day)));
        }
    }
}
