/*
 * Kitchen order lookup result; NoSuchKitchenOrder marks a lookup with no matching row.
 */
namespace KKMAgent.Printer
{
	public class FOKitchenOrderData
	{
		public string Barcode;
		public bool IsSelfDelivery;
		public bool IsJora;
		public bool ReplaceBlank;
		public static readonly FOKitchenOrderData NoSuchKitchenOrder = new FOKitchenOrderData();
	}
}
