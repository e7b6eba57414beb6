/*
 * XmlSerializer mapping for a driver list document: a DriverList root holds repeated Model
 * elements, and each carries name, inherits, connectionType and partNumber attributes plus
 * repeated Driver strings.
 */
using System.Xml.Serialization;

namespace CyvoNex
{
	/// <summary>
	/// The root element is DriverList with no XML namespace.
	/// </summary>
	[System.Xml.Serialization.XmlRootAttribute("DriverList", Namespace="", IsNullable=false)]
	public class DriverList {
		[System.Xml.Serialization.XmlElement("Model")]
		public DriverListModel[] Model;
	}

	public class DriverListModel {
		[System.Xml.Serialization.XmlAttribute()]
		public string name;

		[System.Xml.Serialization.XmlAttribute()]
		public string inherits;

		[System.Xml.Serialization.XmlAttribute()]
		public string connectionType;

		/// <summary>
		/// Each Driver child element becomes one string in this array.
		/// </summary>
		[System.Xml.Serialization.XmlElement("Driver")]
		public string[] Driver;

		[System.Xml.Serialization.XmlAttribute()]
		public string partNumber;
	

	}

}
