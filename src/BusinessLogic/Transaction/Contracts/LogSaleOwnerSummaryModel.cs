/*
 * One owner's sales summary: payment token, volume in that token and in USD, and event count.
 */
namespace WelbeRex.Core.Infrastructure.BusinessLogic.Transaction.Contracts
{
    public class LogSaleOwnerSummaryModel
    {
        public string Owner { get; set; }

        public string PaymentToken { get; set; }

        public double VolumeUSD { get; set; }

        public double Volume { get; set; }

        public int EventCount { get; set; }
    }
}
