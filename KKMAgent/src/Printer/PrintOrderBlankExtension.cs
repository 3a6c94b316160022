/*
 * Converts a PrintOrderBlank into TemplateValues: a flat key/value map for the header and totals,
 * per-item row lists for products and kitchen boxes, and the blank's barcode. GetTemplateValues
 * sets the static Currency before anything else, because GetTemplateSingleValues and every
 * ToMoneyString call read it while building money strings. Many keys are added only under a
 * condition, so a template's IfAttribute checks, which test only whether a key is present, decide
 * which lines get printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KKMCommon.Messages;

namespace KKMAgent.Printer
{
	/// <summary>
	/// Turns a PrintOrderBlank into the template values used by BlankPrinter.
	/// </summary>
	public static class PrintOrderBlankExtension
	{
		/// <summary>
		/// Holds "₽" until the first GetTemplateValues call. ToMoneyString appends it directly
		/// after the number, while FOR_PAY puts it in front with a space.
		/// </summary>
		public static string Currency = "₽";

		/// <param name="a_isFiscal">The blank goes to the register as text, which formats the values itself.</param>
		public static TemplateValues GetTemplateValues(this PrintOrderBlank blank, bool a_isFiscal, bool a_devicesJapan = true, bool a_devicesPizza = true, bool a_isDubai = false)
		{
			// Currency is a static field that each call overwrites, and ToMoneyString reads it.
			// Concurrent calls with different currencies would interfere.
			Currency = blank.Currency;
			// These keys are the LoopKey and Var names that templates loop over. BlankPrinter
			// indexes RowsValues directly, so a template that loops over DEVICES_JAPAN or
			// DEVICES_PIZZA after its flag was false will throw.
			var rowsVals = new Dictionary<string, List<Dictionary<string, string>>>();
			// The (item, index) overload of Select supplies ProductTemplateValues with each
			// product's zero-based position.
			rowsVals.Add("PRODUCT", blank.Products.Select(ProductTemplateValues).ToList());
			// Boxes are split by their Kitchen code. A box with a code other than "1" or "2"
			// appears in neither list.
			if (a_devicesJapan)
				rowsVals.Add("DEVICES_JAPAN", blank.Boxes.Where(x => (x.Kitchen == "1")).Select(ProductTemplateValues).ToList());

			if (a_devicesPizza)
				rowsVals.Add("DEVICES_PIZZA", blank.Boxes.Where(x => (x.Kitchen == "2")).Select(ProductTemplateValues).ToList());

			var result = new TemplateValues
			{
				SingleValues = GetTemplateSingleValues(blank, a_isDubai),
				RowsValues = rowsVals,
				Barcode = blank.Barcode
			};

			return result;
		}

		/// <summary>
		/// n is the zero-based index from Select, so numbering starts at 1.
		/// </summary>
		private static Dictionary<string, string> ProductTemplateValues(ProductInfo productInfo, int n)
		{
			// FULL_NAME always contains the newline, so a missing secondary name leaves a trailing
			// line break, e.g. "Roll\n".
			var result = new Dictionary<string, string>
			{
				{ "N", (n + 1).ToString() },
				{ "NAME", productInfo.Name },
				{ "NAME_SECONDARY_LANG", productInfo.NameSecondaryLang },
				{ "FULL_NAME", productInfo.Name + "\n" + productInfo.NameSecondaryLang },
				{ "WEIGHT_DESCR", productInfo.WeightDescription }
			};
			// Items with no positive count get NO_COUNT in place of count, price and cost.
			if (productInfo.Count > decimal.Zero)
			{
				result["COUNT"] = productInfo.Count.ToString();
				result["PRICE"] = productInfo.Price.ToString();
				result["COST"] = productInfo.Cost.ToString();
			}
			else
			{
				result["NO_COUNT"] = "1";
			}
			if (productInfo.IsSet)
			{
				result["IS_SET"] = "1";
				// Set headers get a colon, e.g. "Combo" becomes "Combo:", and IS_SET lets the
				// template style them apart.
				result["NAME"] += ":";
			}
			return result;
		}

		/// <summary>
		/// Values set to null or "" still exist as keys, and IfAttribute checks only test for key
		/// presence.
		/// </summary>
		private static Dictionary<string, string> GetTemplateSingleValues(PrintOrderBlank blank, bool a_isDubai = false)
		{
			// DATETIME is the moment of printing, not any time stored on the order. PHONE is
			// grouped by FormatPhone, but PHONES joins the raw numbers with a space and drops
			// empty ones, e.g. "79161234567" and null give "79161234567". NOTE gets a compensation
			// sentence appended only when CompensationAmount is positive.
			var result = new Dictionary<string, string>
			{
				{ "DATETIME", DateTime.Now.ToString("d.MM.yyyy H:mm") },
				{ "CASHLESS", GetCashlessString(blank) + (string.IsNullOrEmpty(blank.Notice) ? "" : " " + blank.Notice) },
				{ "SELF_DELIVERY", blank.IsSelfDelivery ? "С СОБОЙ" : "" },
				{ "COMPLETE_SHORT_TIME", blank.ComleteTime.ToString("H:mm") },
				{ "COMPLETE_DATE", blank.ComleteTime.ToString("dd.MM.yyyy") },
				{ "DELIVERY_SHORT_TIME", blank.DeliveryTime.ToString("H:mm") },
				{ "DELIVERY_DATE", blank.DeliveryTime.ToString("dd.MM.yyyy") },
				{ "DELIVERY_DATE_TIME", blank.DeliveryTime.ToString("dd.MM.yyyy H:mm") },
				{ "PREPARE_DATE_TIME", blank.PrepareTime.ToString("dd.MM.yyyy H:mm") },
				{ "ORDER_ID", blank.OrderNo },
				{ "KITCHEN", blank.Kitchen },
				{ "NAME", blank.ClientName },
				{ "PHONE", FormatPhone(blank.Phone) },
				{ "ADV_PHONES", FormatPhone(blank.AdvPhones) },
				{ "PHONES", string.Join(" ", new[]{ blank.Phone, blank.AdvPhones }.Where(x => !string.IsNullOrEmpty(x)))},
				{ "ADDRESS", blank.Address },
				{ "ADDRESS_NOTE", blank.AddressNote },
				{ "PERSONS", blank.Persons.ToString() },
				{ "NOTE", blank.Note+(blank.CompensationAmount>decimal.Zero? string.Format(" Компенсация {0} руб. за {1:dd.MM.yyyy}", blank.CompensationAmount,blank.CompensationForDate):"") },
				{ "TOTAL_COST", blank.Cost.ToMoneyString() },
				{ "FOR_PAY", Currency + " " +blank.ClearCost },
				{ "CHANGED_RETURN", blank.ChangedReturn.ToMoneyString() },
				{ "OPERATOR", blank.OperatorName },
				{ "OPERATOR_ID", blank.OperatorID },
				{ "PaymentType", blank.PaymentType + "/" },
				{ "PAYMENT_TYPE", blank.PaymentType },
				{"PAYMENT_TYPE_ADVANCED_LANG", blank.PaymentTypeAdvancedLang},
				{ "Change", blank.Change },
				{ "PacketsCount", blank.PacketsCount.ToString() },
				{ "PizzaCount", blank.PizzaCount.ToString() },
				{ "DrinksCount", blank.DrinksCount.ToString() },
				{ "HotSnackCount", blank.HotSnackCount.ToString() },
				{ "DessertsCount", blank.DessertsCount.ToString() },
				{ "ShowSnackOrDessert", (blank.HotSnackCount > 0 || blank.DessertsCount > 0 || blank.DrinksCount > 0) ? "1" : null },
				{ "CoffeeCount", blank.CoffeeCount.ToString() },
				{ "TeaCount", blank.TeaCount.ToString() },
				{ "ShowCoffee", (blank.CoffeeCount > 0 || blank.TeaCount > 0) ? "1" : null },
				{ "LEGAL_PERSON", string.IsNullOrWhiteSpace(blank.LegalPerson) ? null : "Изготовитель: " + blank.LegalPerson },
				{ "DEPARTMENT_ADDRESS", string.IsNullOrWhiteSpace(blank.DepartmentAddress) ? null : "Адрес производства: " + blank.DepartmentAddress }
			};
			// An empty name skips the flag, but a null name still sets it.
			if (blank.ClientName != "")
			{
				result["CLIENT_NAME_ORDER_FOR_TEXT"] = "1";
			}

			// HEADER and FOOTER are added only when set, so a template can hide those sections by
			// key presence.
			if (blank.header != null)
				result["HEADER"] = blank.header;
			if (blank.footer != null)
				result["FOOTER"] = blank.footer;
			if (blank.IsFenlefen)
				result["FENLEFEN"] = "1";

			result["APPLY_TIME"] = blank.ApplyTime.ToString("dd.MM.yyyy H:mm");

			// The payment amounts below are keyed only when positive, so a zero discount,
			// certificate or bonus leaves its template line hidden.
			if (blank.TenderedAmount > 0)
			{
				result["TENDERED_AMOUNT"] = blank.TenderedAmount.ToMoneyString();
			}

			if (blank.DiscountAmount > 0)
			{
				result["DISCOUNT"] = blank.DiscountAmount.ToMoneyString();
			}

			if (blank.CertificateNominal > 0)
			{
				result["CERTIFICATE"] = blank.CertificateNominal.ToMoneyString();
			}

			if (blank.PayedPerBonus > 0)
			{
				result["BONUS"] = blank.PayedPerBonus.ToMoneyString();
			}

			// For online orders ONLINE_SUM is always present. A null OnlineSum becomes 0 and
			// prints as "0" with no currency.
			if (blank.IsOnline)
			{
				result["ONLINE_SUM"] = blank.OnlineSum.GetValueOrDefault().ToMoneyString();
			}

			if (blank.OrderBonusAmount > 0)
			{
				result["BALLS_FROM_ORDER"] = string.Format("С этого заказа вам начислено баллов: {0}",blank.OrderBonusAmount);
			}

			if (blank.TotalBonusAmount > 0)
			{
				result["TOTAL_BALLS"] = string.Format("Итого у вас накоплено баллов: {0}",blank.TotalBonusAmount);
			}
			if (blank.WeighJapan > 0)
			{
				// The "0." format drops the fraction with rounding, e.g. 512.6 gives "513".
				result["WeightJapan"] = blank.WeighJapan.ToString("0.");
				// Weight bounds are the weight plus or minus WeightChangePercent, e.g. 500 at 10%
				// gives 450 and 550.
				result["WeightJapanMin"] = (blank.WeighJapan * (100 - blank.WeightChangePercent) / 100f).ToString("0.");
				result["WeightJapanMax"] = (blank.WeighJapan * (100 + blank.WeightChangePercent) / 100f).ToString("0.");
			}
			// Pizza bounds use the same WeightChangePercent as the Japan bounds.
			if (blank.WeighPizza > 0)
			{
				result["WeightPizza"] = blank.WeighPizza.ToString("0.");
				result["WeightPizzaMin"] = (blank.WeighPizza * (100 - blank.WeightChangePercent) / 100f).ToString("0.");
				result["WeightPizzaMax"] = (blank.WeighPizza * (100 + blank.WeightChangePercent) / 100f).ToString("0.");
			}
			if (blank.WebkassaData != null)
			{
				// Adds the fiscal receipt block only when Webkassa data is attached, so the
				// "Webkassa" key can switch that part of the template on.
				AddWebkassaData(result, blank.WebkassaData);
			}
			return result;
		}

		private static string GetCashlessString(PrintOrderBlank blank)
		{
			// The checks run in priority order: an online check wins over plain online payment,
			// and BEZNAL is used only when neither applies. Otherwise the result is empty.
			if (blank.IsOnlineCheck)
				return "ОНЛАЙН, ЭЛЕКТРОННЫЙ ЧЕК";
			if (blank.IsOnline)
				return "ОПЛАЧЕНО";
			return blank.IsCashless ? "БЕЗНАЛ" : "";
		}

		private static string FormatPhone(string p)
		{
			// Only 11-character numbers are grouped as 1-3-3-2-2, e.g. "79161234567" becomes
			// "7-916-123-45-67". Anything else passes through unchanged.
			if (string.IsNullOrEmpty(p) || p.Length != 11)
			{
				return p;
			}
			return p.Substring(0, 1) + "-" + p.Substring(1, 3) + "-" + p.Substring(4, 3) + "-" + p.Substring(7, 2) + "-" + p.Substring(9, 2);
		}

		/// <summary>
		/// Zero prints "0" with no currency, or null when emptyIfZero is set, so a template
		/// condition on the key can hide it.
		/// </summary>
		public static string ToMoneyString(this decimal d, bool emptyIfZero = false)
		{
			if (d == decimal.Zero)
			{
				return emptyIfZero ? null : "0";
			}
			// The decimal is written in the current culture's format with the currency glued on,
			// e.g. 150.50 with "₽" gives "150.50₽" under an invariant culture.
			return d + Currency;
		}

		private static void AddWebkassaData(Dictionary<string, string> result, BlankWebkassaData webkassaData)
		{
			result["Webkassa"] = "1";
			// Lines are separated with "\r\n" so the text prints as one block above the QR code.
			// Cashbox and its Ofd are dereferenced directly and must be set.
			result["WebkassaPreQr"] = "Фискальный признак: " + webkassaData.CheckNumber +
				   "\r\nВремя: " + webkassaData.DateTime +
				   "\r\nОператор фискальных данных: " + webkassaData.Cashbox.Ofd.Name +
				   "\r\nДля проверки чека зайдите на сайт: " + webkassaData.Cashbox.Ofd.Host;
			result["WebkassaPostQr"] = "ИНК ОФД: " + webkassaData.Cashbox.IdentityNumber +
				   "\r\nКод ККМ КГД (РНМ): " + webkassaData.Cashbox.RegistrationNumber +
				   "\r\nЗНМ: " + webkassaData.Cashbox.UniqueNumber;
			// TicketUrl is the text that would be encoded if a template barcode entry names
			// WebkassaQr as its VarName with type "qr".
			result["WebkassaQr"] = webkassaData.TicketUrl;
		}
	}
}
