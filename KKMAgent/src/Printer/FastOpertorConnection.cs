/*
 * Looks up order barcodes in a SQL Server database through stored procedures, opening a new
 * connection from the "FO" connection string on each call. A lookup maps the first result row to a
 * data object. It returns the type's shared no-row instance when nothing matches and null on
 * SqlException, so callers see three outcomes.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace KKMAgent.Printer
{
	public class FastOpertorConnection
	{
		private static SqlConnection GetConnection()
		{
			var sqlConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["FO"].ConnectionString);
			sqlConnection.Open();
			return sqlConnection;
		}

		public FOOrderData GetBarcodeByPhone(string orderCode, string phone)
		{
			try
			{
				using (var connection = GetConnection())
				{
					using (var cmd = connection.CreateCommand())
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.CommandText = "GetOrderInfoByPhone";
						cmd.Parameters.AddWithValue("@Code", orderCode);
						cmd.Parameters.AddWithValue("@PhoneNumber", phone);
						// Only the first row is read; Barcode is read as a bigint and turned into
						// text.
						var rdr = cmd.ExecuteReader();
						if (!rdr.HasRows)
							return FOOrderData.NoSuchFoOrder;
						rdr.Read();
						var result = new FOOrderData
						{
							Barcode = ((long)rdr["Barcode"]).ToString(),
							IsJora = (bool)rdr["IsJora"]
						};
						return result;
					}
				}
			}
			catch (SqlException)
			{
				return null;
			}
		}

		public FOKitchenOrderData GetOrderDataByTimes(string orderCode, string completeTime, string deliveryTime)
		{
			try
			{
				using (var connection = GetConnection())
				{
					using (var cmd = connection.CreateCommand())
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.CommandText = "GetOrderInfoByTime";
						cmd.Parameters.AddWithValue("@Code", orderCode);
						cmd.Parameters.AddWithValue("@TimePlan", GetTimeFromString(deliveryTime));
						cmd.Parameters.AddWithValue("@TimePrepare", GetTimeFromString(completeTime));
						var rdr = cmd.ExecuteReader();
						if (!rdr.HasRows)
							return FOKitchenOrderData.NoSuchKitchenOrder;
						rdr.Read();
						return new FOKitchenOrderData
						{
							Barcode = ((long)rdr["Barcode"]).ToString(),
							IsSelfDelivery = (int)rdr["OrderType"] != 1,
							IsJora = (bool)rdr["IsJora"]
						};
					}
				}
			}
			catch (SqlException)
			{
				return null;
			}
		}

		private static DateTime GetTimeFromString(string sTime)
		{
			// Turns "HH:mm" into today's date at that time. Malformed input throws a parse or
			// index exception, which the SqlException handlers do not catch.
			var resultTime = sTime.Split(':');
			var h = int.Parse(resultTime[0]);
			var m = int.Parse(resultTime[1]);

			var result = DateTime.Now.Date;
			// Hours before 10 move to the next day when the current hour is past 10. At 22:00,
			// "02:30" becomes tomorrow 02:30; at 09:00 it stays today.
			if (h < 10)
			{
				if (DateTime.Now.Hour > 10)
					result = result.AddDays(1);
			}

			return result.AddHours(h).AddMinutes(m);
		}

		private static string FormatDatetime(object value)
		{
			// Non-DateTime values, including DBNull, give an empty string.
			return value is DateTime ? ((DateTime)value).ToString("dd.MM.yyyy HH:mm") : "";
		}
	}
}
