/*
 * Defines the XML shape of print templates and the values that fill them. XmlSerializer maps
 * attributes and repeated elements onto these classes. A document is either a BlankConfig or a
 * TemplatesListConfig holding named TermoConfig entries, each a list of TermoRow. A TermoRow may
 * nest rows and holds texts, tables, barcodes and pictures. TemplateValues supplies SingleValues
 * for Var and IfAttribute lookups and RowsValues for rows that have a LoopKey.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace KKMAgent.Printer
{
	/// <summary>
	/// The values a template prints: single values by key, looped rows by loop key, and the default
	/// barcode.
	/// </summary>
	public class TemplateValues
	{
		/// <summary>
		/// The printing code tests these keys with ContainsKey, so a missing key makes an
		/// IfAttribute condition false and a Var text empty.
		/// </summary>
		public Dictionary<string, string> SingleValues { get; set; }
		/// <summary>
		/// Each list entry is a full set of single values for one pass of the row whose LoopKey
		/// equals the dictionary key.
		/// </summary>
		public Dictionary<string, List<Dictionary<string, string>>> RowsValues { get; set; }
		public string Barcode { get; set; }
	}

	/// <summary>
	/// A blank template (xml-small, xml-dubai, info-check), read from its XML.
	/// </summary>
	[XmlRoot("BlankConfig")]
	public class BlankConfig
	{
		[XmlElement("Row")]
		public List<TermoRow> Rows { get; set; } = new List<TermoRow>();

		public static BlankConfig GetFromString(string xml)
		{
			return Load<BlankConfig>(xml);
		}

		/// <summary>
		/// The XML root element must carry the type's root name, BlankConfig or
		/// TemplatesListConfig; otherwise, or on malformed XML, Deserialize throws
		/// InvalidOperationException.
		/// </summary>
		internal static T Load<T>(string xml)
		{
			using (var reader = new StringReader(xml))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}
	}

	/// <summary>
	/// A named template for the thermal printer.
	/// </summary>
	public class TermoConfig
	{
		[XmlAttribute]
		public string TemplateName { get; set; }

		[XmlElement("Row")]
		public List<TermoRow> Rows { get; set; } = new List<TermoRow>();
	}

	[XmlRoot("TemplatesListConfig")]
	public class TemplatesListConfig
	{
		/// <summary>
		/// TermoConfig elements sit directly under the root with no wrapper element, and their XML
		/// order is kept in the list.
		/// </summary>
		[XmlElement("TermoConfig")]
		public List<TermoConfig> TermoTemplates { get; set; } = new List<TermoConfig>();

		public static TemplatesListConfig LoadFrom(string xml)
		{
			return BlankConfig.Load<TemplatesListConfig>(xml);
		}
	}

	public class TermoRow
	{
		[XmlAttribute]
		public string LoopKey { get; set; }
		[XmlAttribute]
		public string IfAttribute { get; set; }
		[XmlAttribute]
		public int Height { get; set; }
		[XmlAttribute]
		public bool IsAutoHeight { get; set; }
		/// <summary>
		/// The printing code draws a rule only when this equals exactly 1; an absent attribute
		/// leaves 0, so no rule is drawn.
		/// </summary>
		[XmlAttribute]
		public float HrHeight { get; set; }

		[XmlElement("Text")]
		public List<TermoRowText> Texts { get; set; } = new List<TermoRowText>();
		[XmlElement("Table")]
		public List<Table> Tables { get; set; } = new List<Table>();
		[XmlElement("Barcode")]
		public List<TermoBarcode> Barcodes { get; set; } = new List<TermoBarcode>();
		[XmlElement("Picture")]
		public List<TermoPicture> Pictures { get; set; } = new List<TermoPicture>();
		/// <summary>
		/// Nested rows print before the parent's texts on the termo path and are ignored on blank
		/// templates.
		/// </summary>
		[XmlElement("Row")]
		public List<TermoRow> Rows { get; set; } = new List<TermoRow>();
	}

	public class TermoRowText
	{
		[XmlAttribute]
		public int X { get; set; }
		[XmlAttribute]
		public int Y { get; set; }
		[XmlAttribute]
		public int Width { get; set; }
		/// <summary>
		/// Defaults to 10 when the attribute is absent, since XmlSerializer sets only the
		/// attributes present.
		/// </summary>
		[XmlAttribute]
		public int FontSize { get; set; } = 10;
		/// <summary>
		/// The printing code uses Text whenever it is set and reads Var only when Text is absent.
		/// </summary>
		[XmlAttribute]
		public string Text { get; set; }
		[XmlAttribute]
		public string Var { get; set; }
		[XmlAttribute]
		public string IfAttribute { get; set; }
		[XmlAttribute]
		public bool IsBold { get; set; }
		[XmlAttribute]
		public string BoldIfAttribute { get; set; }
		[XmlAttribute]
		public string Allignment { get; set; }
		[XmlAttribute]
		public string Highlight { get; set; }

		[XmlIgnore]
		public int? MarginTop { get; set; }

		/// <summary>
		/// XmlSerializer cannot map int? to an attribute, so the value goes through this string. An
		/// absent or empty value gives null, a non-number makes int.Parse throw, and a null
		/// MarginTop writes no attribute.
		/// </summary>
		[XmlAttribute("MarginTop")]
		public string MarginTopAttribute
		{
			get { return MarginTop?.ToString(); }
			set { MarginTop = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); }
		}
	}

	public class Table
	{
		[XmlAttribute]
		public int X { get; set; }
		[XmlAttribute]
		public int Y { get; set; }
		[XmlAttribute]
		public string IfAttribute { get; set; }
		[XmlAttribute]
		public int BorderWidth { get; set; }

		[XmlElement("Row")]
		public List<TableRow> Rows { get; set; } = new List<TableRow>();
	}

	public class TableRow
	{
		[XmlAttribute]
		public int Size { get; set; }
		[XmlAttribute]
		public bool Looped { get; set; }
		[XmlAttribute]
		public string Var { get; set; }

		[XmlElement("Cell")]
		public List<TableCell> Cells { get; set; } = new List<TableCell>();
	}

	public class TableCell
	{
		[XmlAttribute]
		public string Var { get; set; }
		[XmlAttribute]
		public string Text { get; set; }
		[XmlAttribute]
		public int FontSize { get; set; }
		[XmlAttribute]
		public bool Bold { get; set; }
		[XmlAttribute]
		public int Size { get; set; }
	}

	public class TermoBarcode
	{
		[XmlAttribute]
		public int X { get; set; }
		[XmlAttribute]
		public int Y { get; set; }
		[XmlAttribute]
		public int Width { get; set; }
		[XmlAttribute]
		public int Height { get; set; }
		[XmlAttribute]
		public string VarName { get; set; }
		[XmlAttribute]
		public string Type { get; set; }
	}

	public class TermoPicture
	{
		[XmlAttribute]
		public string Source { get; set; }
		[XmlAttribute]
		public int X { get; set; }
		[XmlAttribute]
		public int Y { get; set; }
		[XmlAttribute]
		public int Width { get; set; }
		[XmlAttribute]
		public int Height { get; set; }
	}
}
