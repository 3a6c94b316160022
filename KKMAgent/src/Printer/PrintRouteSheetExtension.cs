using KKMCommon.Messages;

namespace KKMAgent.Printer
{
	public static class PrintRouteSheetExtension
	{
		/// <summary>
		/// The order blank's values, without the box lists.
		/// </summary>
		public static TemplateValues GetTemplateValues(this PrintRouteSheet sheet)
		{
			return PrintOrderBlankExtension.GetTemplateValues(sheet, false, false, false);
		}
	}
}
