/*
 * Tests pin down the money rules of receipt and order-blank messages: per-line rounding before
 * totals, items overriding an assigned total, half-up rounding, and an order blank's cost and
 * change.
 */
using KKMCommon;
using KKMCommon.Messages;
using Xunit;

namespace KKMAgent.Tests.KKMCommon
{
    public class MessageRulesTests
    {
        [Fact]
        public void TotalAmountRoundsEachLineBeforeSumming()
        {
            // Each line is 0.335 × 3 = 1.005, which rounds to 1.01, so two lines give 2.02;
            // summing first would give 2.01.
            var print = new KkmPrint { Items = new[] { new OrderItem { Price = 0.335m, Count = 3 }, new OrderItem { Price = 0.335m, Count = 3 } } };
            Assert.Equal(2.02m, print.TotalAmount);
        }

        [Fact]
        public void AssignedTotalCountsOnlyWithoutItems()
        {
            var print = new KkmPrint { TotalAmount = 500 };
            Assert.Equal(500m, print.TotalAmount);
            // Once items exist, their sum (100 × 2 = 200) replaces the assigned 500.
            print.Items = new[] { new OrderItem { Price = 100, Count = 2 } };
            Assert.Equal(200m, print.TotalAmount);
        }

        [Theory]
        [InlineData("2.345", "2.35")]
        [InlineData("2.355", "2.36")]
        [InlineData("2.344", "2.34")]
        public void RoundMoneySendsHalvesUp(string value, string expected)
        {
            Assert.Equal(decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture),
                decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture).RoundMoney());
        }

        [Fact]
        public void ClearCostFloorsAtZeroBeforeOnlineSum()
        {
            // Price 500 minus nominal 800 gives −300, which is floored to 0 before the online 100
            // is taken off, giving −100.
            var blank = new PrintOrderBlank
            {
                Products = new[] { new ProductInfo { Price = 500, Count = 1 } },
                CertificateNominal = 800,
                OnlineSum = 100,
                TenderedAmount = 50,
            };
            Assert.Equal(-100m, blank.ClearCost);
            Assert.Equal(-50m, blank.ChangedReturn);
        }
    }
}
