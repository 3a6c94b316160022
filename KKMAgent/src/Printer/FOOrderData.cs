/*
 * Order lookup result; NoSuchFoOrder marks a lookup with no matching row.
 */
namespace KKMAgent.Printer
{
	public class FOOrderData
	{
		public string Barcode;
		public bool IsJora;
		public static readonly FOOrderData NoSuchFoOrder = new FOOrderData();
	}
}
