/*
 * Holds totals for one card type: an amount and count, plus a void count and void amount.
 */
namespace EVTEVEX.Entity
{
    class Card
    {
        public string cardType { get; set; }
        public decimal amount { get; set; }
        public int count { get; set; }
        public int voidCnt { get; set; }
        public decimal voidAmt { get; set; }
    }
}
