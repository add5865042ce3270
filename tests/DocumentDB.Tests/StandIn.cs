/*
 * Builds the database contexts and entity values that the document-database tests use. One lazily
 * started server is shared by every context, while each NewContext call names a new database, so
 * tests never see each other's rows. Token and Sale turn a compact "key:value,key:value" string
 * into an attribute dictionary through the private Attributes helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Extensions.Options;
using MongoStandIn;
using WelbeRex.Core.Infrastructure.DocumentDB;
using WelbeRex.Core.Infrastructure.Domain;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;
using WelbeRex.Core.Infrastructure.Domain.V2.LogSales;

namespace DocumentDB.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in in this process on a free port, once, and gives each test class
    /// instance a fresh database on it; builds the tokens and sales that the tests store.
    /// </summary>
    public static class StandIn
    {
        /// <summary>
        /// Lazy's default thread-safe mode makes concurrent first calls start just one server, and
        /// later calls reuse its port.
        /// </summary>
        private static readonly Lazy<Server> Server = new Lazy<Server>(() => MongoStandIn.Server.Start(0));

        public static DocumentDBContext NewContext()
        {
            // The "N" format gives 32 hex digits without hyphens, so the database name has no
            // separators beyond "test-".
            return new DocumentDBContext(Options.Create(new DocumentDbSettingsModel
            {
                Connection = $"mongodb://127.0.0.1:{Server.Value.Port}",
                Name = "test-" + Guid.NewGuid().ToString("N")
            }));
        }

        /// <summary>
        /// Leaving minted out stores default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public static Crypto Token(string tokenId, string attributes = "Color:Red,Size:L", string owner = "0xo1",
            string address = "0xc1", string contract = "Heroes", DateTime minted = default)
        {
            return new Crypto
            {
                TokenId = tokenId, Attributes = Attributes(attributes), Owner = owner, Address = address,
                ContractName = contract, MintedTimeStamp = minted
            };
        }

        public static LogSale Sale(string tokenId, DateTime at, string buyer = "0xb1", string seller = "0xs1",
            double usd = 100, string paymentToken = "ETH", string address = "0xc1", string attributes = "Color:Red")
        {
            // All three prices come from usd: for usd 100, PriceDoubleType is 0.1 and Price is 100
            // × 10^15 = 10^17; new BigInteger(usd) drops any fraction, so 100.5 also gives 10^17.
            return new LogSale
            {
                Tokens = new List<LogSaleToken> { new LogSaleToken { Address = address, TokenId = tokenId, Attributes = Attributes(attributes) } },
                TimeStamp = at, Buyer = buyer, Seller = seller, PaymentToken = paymentToken,
                PriceUSDDoubleType = usd, PriceDoubleType = usd / 1000, Price = new BigInteger(usd) * BigInteger.Pow(10, 15)
            };
        }

        public static string[] TokenIds(IEnumerable<Crypto> cryptos)
        {
            return cryptos.Select(crypto => crypto.TokenId).ToArray();
        }

        /// <summary>
        /// A pair without ':' throws IndexOutOfRangeException, a repeated key throws
        /// ArgumentException, and in "a:b:c" only "b" is kept.
        /// </summary>
        private static Dictionary<string, string> Attributes(string attributes)
        {
            return attributes.Split(',').Select(pair => pair.Split(':')).ToDictionary(pair => pair[0], pair => pair[1]);
        }
    }
}
