/*
 * Models the data for printing an order blank: order and client details, times, product and box
 * lists, package counts, payment amounts and optional Webkassa receipt data. Several figures are
 * derived rather than stored. Cost sums the product costs, GetClearCost subtracts the bonus,
 * discount, compensation and certificate amounts and floors the result at zero, and ClearCost and
 * ChangedReturn then also subtract OnlineSum. Each product builds its own weight and nutrition
 * text, and IsSmall picks the template name the blank reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KKMCommon.Messages
{


    public class PrintOrderBlank
    {
        public string PrinterName { get; set; }
        public string OrderNo { get; set; }
        public string Barcode { get; set; }
        public string header { get; set; }
        public string footer { get; set; }
        public bool IsFenlefen { get; set; }
        public bool IsCashless { get; set; }
        public bool IsSelfDelivery { get; set; }
        public bool IsOnline { get; set; }
        public bool IsOnlineCheck { get; set; }

        public DateTime ComleteTime { get; set; }
        public DateTime DeliveryTime { get; set; }
        public DateTime ApplyTime { get; set; }
        public DateTime PrepareTime { get; set; }

        public string ClientName { get; set; }
        public string Phone { get; set; }
        public string AdvPhones { get; set; }
        public string Address { get; set; }
        public string AddressNote { get; set; }

        public int Persons { get; set; }

        public string Note { get; set; }
        public string Notice { get; set; }

        public ProductInfo[] Products { get; set; }
        public ProductInfo[] Boxes { get; set; }

        public float WeightPack { get; set; }
        public float WeighJapan { get; set; }
        public float WeighPizza { get; set; }
        public float WeightChangePercent { get; set; }
        public string PaymentType { get; set; }
        public string PaymentTypeAdvancedLang { get; set; }

        public int PacketsCount { get; set; }
        public int PizzaCount { get; set; }
        public int DrinksCount { get; set; }
        public int HotSnackCount { get; set; }
        public int DessertsCount { get; set; }
        public int AddProductsCount { get; set; }
        public int CoffeeCount { get; set; }
        public int TeaCount { get; set; }

        public string Change { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Null Products gives 0, and only Products count, not Boxes. Count is decimal, so 0.5 at a
        /// price of 300 adds 150.
        /// </summary>
        public decimal Cost => Products?.Sum(p => p.Cost) ?? 0;

        /// <summary>
        /// Joins the kitchen names that are not empty, without repeats. For example, Hot, empty,
        /// Hot, Cold gives "Hot, Cold". Null Products gives an empty string.
        /// </summary>
        public string Kitchen => Products == null ? "" : string.Join(", ", Products
            .Select(p => p.Kitchen)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct());

        public decimal OrderBonusAmount { get; set; }
        public decimal TotalBonusAmount { get; set; }
        public decimal PayedPerBonus { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal CompensationAmount { get; set; }
        public DateTime? CompensationForDate { get; set; }

        public decimal CertificateNominal { get; set; }

        public string LegalPerson { get; set; }
        public string DepartmentAddress { get; set; }
        public string ShopAddress { get; set; }
        public string ShopEmail { get; set; }
        public string ShopPhone { get; set; }

        /// <summary>
        /// Change for the client. For example, 1000 tendered, a floored clear cost of 750 and
        /// OnlineSum 0 gives 250. There is no floor here, so it is negative when too little is
        /// tendered.
        /// </summary>
        public decimal ChangedReturn
        {
            get { return TenderedAmount - GetClearCost() - (OnlineSum ?? 0); }
        }

        public decimal ClearCost
        {
            get
            {
				// OnlineSum is subtracted after the floor, so the result can go below zero. Cost
				// 500, bonus 100, discount 50 and OnlineSum 200 gives 150; a floored 0 with
				// OnlineSum 100 gives -100.
				return GetClearCost()- (OnlineSum ?? 0);
			}
        }

		private decimal GetClearCost()
		{
			// The floor keeps deductions larger than the cost at zero: cost 300 with certificate
			// 500 gives 0, not -200.
			return Math.Max(0, Cost - PayedPerBonus - DiscountAmount - CompensationAmount - CertificateNominal);
		}

		public decimal TenderedAmount { get; set; }

        public string OperatorName { get; set; }
        public string OperatorID { get; set; }
        /// <summary>
        /// A public field rather than a property; null counts as zero in ClearCost and
        /// ChangedReturn.
        /// </summary>
        public decimal? OnlineSum;

        public bool IsSmall { get; set; }

        public string TempalteName
        {
            get
            {
                // IsSmall selects between the two template names.
                return IsSmall ? "xml-small" : "xml-new";
            }
        }
        public BlankWebkassaData WebkassaData { get; set; }
    }

    public class ProductInfo
    {
        public string Name { get; set; }
        public string NameSecondaryLang { get; set; }
        public decimal Count { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Not rounded: price 99.99 times count 3 gives 299.97, which feeds the blank's Cost
        /// directly.
        /// </summary>
        public decimal Cost => Price * Count;

        public string Kitchen { get; set; }

        public float Weight { get; set; }
        public bool IsSet { get; set; }
        public ProductNutritionInfo Nutrition { get; set; }

        public string WeightDescription
        {
            get
            {
                // Sets get null. Other products get the weight and nutrition parts joined by ". ",
                // and with neither part they get an empty string rather than null.
                if (IsSet) return null;

                var parts = new List<String>();

                if (Weight > 0)
                {
                    parts.Add(string.Format("Вес {0} г", Weight));
                }

                // Nutrition with all four values blank returns null here, so no nutrition part is
                // added.
                var nutritionInfo = Nutrition?.ToString();

                if (!string.IsNullOrEmpty(nutritionInfo))
                {
                    parts.Add("КБЖУ*: " + nutritionInfo);
                }

                return string.Join(". ", parts);
            }
        }
    }
    public class ProductNutritionInfo
    {
        public string Calories { get; set; }
        public string Proteins { get; set; }
        public string Fats { get; set; }
        public string Carbs { get; set; }

        public override string ToString()
        {
            // Returns null only when every value is blank. Otherwise all four slots are written,
            // so Calories "250" alone gives "250 ккал,  г,  г,  г".
            if (string.IsNullOrWhiteSpace(Calories)
                && string.IsNullOrWhiteSpace(Proteins)
                && string.IsNullOrWhiteSpace(Fats)
                && string.IsNullOrWhiteSpace(Carbs))
                return null;

            return Calories + " ккал, " + Proteins + " г, " + Fats + " г, " + Carbs + " г";
        }
    }

    /// <summary>
    /// Cashbox identity and address for the Webkassa part of a blank, with its Ofd details.
    /// </summary>
    public class BlankWebkassaCashbox
    {
        public string UniqueNumber { get; set; }
        public string RegistrationNumber { get; set; }
        public string IdentityNumber { get; set; }
        public string Address { get; set; }
        public BlankWebkassaOfd Ofd { get; set; }
    }

    public class BlankWebkassaOfd
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Code { get; set; }
    }

    /// <summary>
    /// Attached through PrintOrderBlank.WebkassaData; DateTime is kept as a string and is not
    /// parsed here.
    /// </summary>
    public class BlankWebkassaData
    {
        public string CheckNumber { get; set; }
        public string DateTime { get; set; }
        public bool OfflineMode { get; set; }
        public bool CashboxOfflineMode { get; set; }
        public BlankWebkassaCashbox Cashbox { get; set; }
        public int CheckOrderNumber { get; set; }
        public int ShiftNumber { get; set; }
        public string EmployeeName { get; set; }

        public string TicketUrl { get; set; }
        public string TicketPrintUrl { get; set; }
    }
}
