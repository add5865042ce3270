/*
 * A sale record lists the tokens sold, each with an address, a token id and attributes, which the
 * example leaves unset. It also holds buyer, seller, payment token and time. The price is kept
 * exactly as a BigInteger and, beside it, as doubles in the token and in USD; the example stores i
 * × 10^18, i and 2000·i for sale i.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Numerics;

namespace WelbeRex.Core.Infrastructure.Domain.V2.LogSales
{
    [Table("LogSales")]
    public class LogSale : BaseEntityV2
    {
        public List<LogSaleToken> Tokens { get; set; }

        public string Buyer { get; set; }

        public string Seller { get; set; }

        public string PaymentToken { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// The raw amount, which PriceDoubleType mirrors as a double.
        /// </summary>
        public BigInteger Price { get; set; }

        public double PriceDoubleType { get; set; }

        public double PriceUSDDoubleType { get; set; }
    }

    public class LogSaleToken
    {
        public string Address { get; set; }

        public string TokenId { get; set; }

        public Dictionary<string, string> Attributes { get; set; }
    }
}
