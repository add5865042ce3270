/*
 * A token record holds its contract name and address, token id, owner and mint time, string
 * attributes, and rankings keyed by name, each holding an integer rank. BaseEntityV2 supplies the
 * Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelbeRex.Core.Infrastructure.Domain.V2.Cryptos
{
    [Table("Cryptos")]
    public class Crypto : BaseEntityV2
    {
        public string ContractName { get; set; }

        public string Address { get; set; }

        public string TokenId { get; set; }

        public string Owner { get; set; }

        public DateTime MintedTimeStamp { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

        public Dictionary<string, CryptoRanking> Rankings { get; set; }
    }

    public class CryptoRanking
    {
        public int Rank { get; set; }
    }
}
