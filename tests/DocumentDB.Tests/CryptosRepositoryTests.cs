using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.DocumentDB.Repositories;
using WelbeRex.Core.Infrastructure.Domain.OwnerCollections;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;
using Xunit;
using static DocumentDB.Tests.StandIn;

namespace DocumentDB.Tests
{
    public class CryptosRepositoryTests
    {
        private readonly CryptosRepository _cryptos = new CryptosRepository(NewContext());

        // Each row as "Key:Value,...", keys sorted, rows sorted.
        private static string Rows(IEnumerable<Dictionary<string, string>> rows)
        {
            return string.Join(";", rows.Select(row => string.Join(",", row.OrderBy(pair => pair.Key).Select(pair => pair.Key + ":" + pair.Value))).OrderBy(row => row));
        }

        [Fact]
        public async Task GetAllByContractName_PagesAndFiltersByAttributes()
        {
            await _cryptos.AddAsync(new[]
            {
                Token("1", "Color:Red,Size:L"), Token("2", "Color:Blue,Size:L"), Token("3", "Color:Green,Size:L"),
                Token("4", "Color:Red,Size:S"), Token("5", "Color:Red,Size:L", contract: "Other")
            });

            Assert.Equal(new[] { "2", "3" }, TokenIds(await _cryptos.GetAllByContractName("Heroes", 2, 1, null)));
            Assert.Equal(new[] { "1", "2" }, TokenIds(await _cryptos.GetAllByContractName("Heroes", 10, 0, "Color:Red,Color:Blue,Size:L")));
        }

        [Fact]
        public async Task GetByContractAddress_AndByAddressesAndTokenId()
        {
            await _cryptos.AddAsync(new[] { Token("1", address: "0xa"), Token("2", address: "0xa"), Token("1", address: "0xb"), Token("1", address: "0xc") });

            Assert.Equal(new[] { "1", "2" }, TokenIds(await _cryptos.GetAllByContractAddress("0xa")));
            var found = await _cryptos.GetByContractAddressAndTokenId(new[] { "0xa", "0xb" }, "1");
            Assert.Equal(new[] { "0xa", "0xb" }, found.Select(crypto => crypto.Address));
        }

        [Fact]
        public async Task GetAsync_MintedInHalfOpenRange_NullAddressesRestrictNothing()
        {
            var from = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var to = from.AddDays(1);
            await _cryptos.AddAsync(new[]
            {
                Token("at-from", minted: from), Token("inside", minted: from.AddHours(5), address: "0xb"), Token("at-to", minted: to),
                Token("before", minted: from.AddMilliseconds(-1)), Token("elsewhere", minted: from.AddHours(1), address: "0xz")
            });

            Assert.Equal(new[] { "at-from" }, TokenIds(await _cryptos.GetAsync(new List<string> { "0xc1" }, from, to)));
            Assert.Equal(new[] { "at-from", "inside" }, TokenIds(await _cryptos.GetAsync(new List<string> { "0xc1", "0xb" }, from, to)));
            Assert.Equal(new[] { "at-from", "inside", "elsewhere" }, TokenIds(await _cryptos.GetAsync(null, from, to)));
        }

        [Fact]
        public async Task GetCryptoFilterAttributes_OneRowPerDistinctCombination()
        {
            const string zero = "0x0000000000000000000000000000000000000000";
            await _cryptos.AddAsync(new[]
            {
                Token("1", "Color:Red,Size:L"), Token("2", "Color:Red,Size:L", owner: "0xo2"), Token("3", "Color:Blue,Size:S"),
                Token("4", "Color:Green,Size:L", owner: zero), Token("5", "Color:Pink,Size:L", address: "0xother")
            });
            var addresses = new List<string> { "0xc1" };

            Assert.Equal("Color:Blue,Size:S;Color:Green,Size:L;Color:Red,Size:L",
                Rows(await _cryptos.GetCryptoFilterAttributesAsync(addresses, new List<string> { "Color", "Size" })));
            // Color is grouped, so its query value is not filtered on; Size is.
            var query = new Dictionary<string, string> { ["Color"] = "Blue", ["Size"] = "L" };
            Assert.Equal("Color:Red", Rows(await _cryptos.GetCryptoFilterAttributesAsync(addresses, new List<string> { "0xo1" }, new List<string> { "Color" }, query)));
            var burnt = new Dictionary<string, string> { ["IsBurnt"] = "true", ["Size"] = "L" };
            Assert.Equal("Color:Green", Rows(await _cryptos.GetCryptoFilterAttributesAsync(addresses, new List<string> { "Color" }, burnt)));
            Assert.Equal(new[] { "Size" }, burnt.Keys);
            await Assert.ThrowsAsync<ArgumentException>(() => _cryptos.GetCryptoFilterAttributesAsync(addresses, new List<string> { "Color", "Color" }));
        }

        [Fact]
        public async Task GetOwnerCollection_ByAddressesOwnersAndEveryAttribute()
        {
            await _cryptos.AddAsync(new[]
            {
                Token("1", "Color:Red,Size:L"), Token("2", "Color:Red,Size:S"), Token("3", "Color:Red,Size:L", owner: "0xo2"),
                Token("4", "Color:Red,Size:L", address: "0xb"), Token("5", "Color:Blue,Size:L")
            });

            var found = await _cryptos.GetOwnerCollectionAsync(new List<string> { "0xc1" }, new List<string> { "0xo1", "0xo3" },
                new Dictionary<string, string> { ["Color"] = "Red", ["Size"] = "L" });
            Assert.Equal(new[] { "1" }, TokenIds(found));
        }

        [Fact]
        public async Task OwnerCollectionPages_CoverTheCount_NewestFirst()
        {
            await _cryptos.AddAsync(Enumerable.Range(1, 5).Select(i => Token(i.ToString()))
                .Append(Token("other owner", owner: "0xo2")).Append(Token("other contract", contract: "Other")));
            var model = new GetOwnerCollectionModel { ContractName = "Heroes", OwnerAddresses = new List<string> { "0xo1" }, Take = 2 };

            Assert.Equal(5, await _cryptos.CountAsync(model));
            var pages = new List<Crypto>();
            for (model.Skip = 0; model.Skip < 6; model.Skip += 2)
            {
                pages.AddRange(await _cryptos.GetOwnerCollectionAsync(model));
            }
            Assert.Equal(new[] { "5", "4", "3", "2", "1" }, TokenIds(pages));
        }

        [Fact]
        public async Task OwnerCollection_SortsByFieldThenKey_FiltersAttributes_AndSearchesPrefixes()
        {
            await _cryptos.AddAsync(new[]
            {
                Token("1", "Color:Red,Name:Dragon"), Token("2", "Color:Blue,Name:Hydra"), Token("3", "Color:Red,Name:drake"),
                Token("4", "Color:Blue,Name:a.b"), Token("5", "Color:Green,Name:axb"), Token("6", "Color:Blue,Name:Greta")
            });
            var model = new GetOwnerCollectionModel
            {
                ContractName = "Heroes", OwnerAddresses = new List<string> { "0xo1" }, Take = 10,
                SortField = "Attributes.Color", SortDir = "asc", SortKey = "TokenId"
            };
            Assert.Equal(new[] { "2", "4", "6", "5", "1", "3" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));
            model.SortDir = "desc";
            Assert.Equal(new[] { "1", "3", "5", "2", "4", "6" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));

            model.SortField = null;
            model.AttributesQuery = new Dictionary<string, string> { ["Color"] = "Blue" };
            Assert.Equal(new[] { "6", "4", "2" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));
            model.AttributesQuery = null;
            model.Attributes = new List<string> { "Name" };
            model.SearchQuery = "dr";
            Assert.Equal(new[] { "3", "1" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));
            model.SearchQuery = "a.";
            Assert.Equal(new[] { "4" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));
            model.Attributes = new List<string> { "Color", "Name" };
            model.SearchQuery = "gr";
            Assert.Equal(new[] { "6", "5" }, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)));
            Assert.Equal(2, await _cryptos.CountAsync(model));
            model.Attributes.Clear();
            Assert.Equal(6, TokenIds(await _cryptos.GetOwnerCollectionAsync(model)).Length);
        }
    }
}
