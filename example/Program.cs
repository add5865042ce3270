/*
 * Runs the library against a MongoDB server (or the stand-in in stubs/): stores a few tokens and
 * sales, then prints an owner's collection page with its count, the latest sales and the top owners.
 * Arguments: connection string and database name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Extensions.Options;
using WelbeRex.Core.Infrastructure.DocumentDB;
using WelbeRex.Core.Infrastructure.DocumentDB.Repositories;
using WelbeRex.Core.Infrastructure.Domain;
using WelbeRex.Core.Infrastructure.Domain.OwnerCollections;
using WelbeRex.Core.Infrastructure.Domain.V2.Cryptos;
using WelbeRex.Core.Infrastructure.Domain.V2.LogSales;

var context = new DocumentDBContext(Options.Create(new DocumentDbSettingsModel
{
    Connection = args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017",
    Name = args.Length > 1 ? args[1] : "example-" + DateTime.UtcNow.Ticks
}));
var cryptos = new CryptosRepository(context);
var sales = new LogSalesRepositoryV2(context);

var now = DateTime.UtcNow;
var colors = new[] { "Red", "Blue", "Green" };
// Tokens 1 to 5 are seeded. Odd ids (1, 3, 5) go to 0xalice and even ids to 0xbob; token i is
// minted i days ago and ranked i. Its color is colors[i % 3]: 1 Blue, 2 Green, 3 Red, 4 Blue, 5
// Green.
await cryptos.AddAsync(Enumerable.Range(1, 5).Select(i => new Crypto
{
    ContractName = "Heroes", Address = "0xheroes", TokenId = i.ToString(), Owner = i % 2 == 0 ? "0xbob" : "0xalice",
    MintedTimeStamp = now.AddDays(-i), Attributes = new Dictionary<string, string> { ["Color"] = colors[i % 3] },
    Rankings = new Dictionary<string, CryptoRanking> { ["Season"] = new CryptoRanking { Rank = i } }
}));
// Sales 1 to 4 each carry token i and happened i hours ago. Buyers alternate between 0xalice (1,
// 3) and 0xbob (2, 4), and the price is i × 10^18 wei, i ETH and 2000·i USD.
await sales.AddAsync(Enumerable.Range(1, 4).Select(i => new LogSale
{
    Tokens = new List<LogSaleToken> { new LogSaleToken { Address = "0xheroes", TokenId = i.ToString() } },
    Buyer = i % 2 == 0 ? "0xbob" : "0xalice", Seller = "0xcarol", PaymentToken = "ETH", TimeStamp = now.AddHours(-i),
    Price = BigInteger.Pow(10, 18) * i, PriceDoubleType = i, PriceUSDDoubleType = i * 2000
}));

// Take is 2, fewer than the three Heroes 0xalice holds (tokens 1, 3 and 5).
var page = new GetOwnerCollectionModel { ContractName = "Heroes", OwnerAddresses = new List<string> { "0xalice" }, Take = 2 };
Console.WriteLine($"0xalice owns {await cryptos.CountAsync(page)} Heroes; first page:");
foreach (var crypto in await cryptos.GetOwnerCollectionAsync(page))
{
    Console.WriteLine($"  #{crypto.TokenId} {crypto.Attributes["Color"]}, season rank {crypto.Rankings["Season"].Rank}");
}
Console.WriteLine("Latest sales:");
foreach (var sale in await sales.GetLastAsync(3, now, new[] { "0xheroes" }, new string[0]))
{
    Console.WriteLine($"  {sale.TimeStamp:u} #{sale.Tokens[0].TokenId} to {sale.Buyer} for {sale.Price} wei");
}
Console.WriteLine("Top buyers:");
// The arguments are, in order: contract addresses, no excluded owners, the Buyer field as the
// owner, 7 days back, take 10 and offset 0.
foreach (var owner in await sales.GetTopRecentOwnersAsync(new[] { "0xheroes" }, new string[0], "Buyer", 7, 10, 0))
{
    Console.WriteLine($"  {owner.Owner}: {owner.EventCount} buys, {owner.Volume} {owner.PaymentToken}, {owner.VolumeUSD} USD");
}
