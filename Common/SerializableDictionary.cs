/*
 * A Dictionary that XmlSerializer reads and writes through IXmlSerializable, storing each pair as
 * an item element with key and value children. Each key and value goes through its own
 * XmlSerializer, so both types must be XML-serializable.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue>
		: Dictionary<TKey, TValue>, IXmlSerializable
	{
		#region IXmlSerializable Members
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return (null);
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty element such as <dictionary/> has no end tag, so nothing is left to read
			// after Read.
			bool wasEmpty = reader.IsEmptyElement;
			reader.Read();

			if (wasEmpty)
				return;

			while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
			{
				reader.ReadStartElement("item");

				reader.ReadStartElement("key");
				TKey key = (TKey)keySerializer.Deserialize(reader);
				reader.ReadEndElement();

				reader.ReadStartElement("value");
				TValue value = (TValue)valueSerializer.Deserialize(reader);
				reader.ReadEndElement();

				// Add throws on a repeated key, so a document with duplicate keys fails to load.
				this.Add(key, value);

				reader.ReadEndElement();
				// Skips whitespace so the loop test sees the next item or the closing tag.
				reader.MoveToContent();
			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes only the items; the caller writes the enclosing element.
		/// </summary>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			foreach (TKey key in this.Keys)
			{
				writer.WriteStartElement("item");

				writer.WriteStartElement("key");
				keySerializer.Serialize(writer, key);
				writer.WriteEndElement();

				writer.WriteStartElement("value");
				TValue value = this[key];
				valueSerializer.Serialize(writer, value);
				writer.WriteEndElement();

				writer.WriteEndElement();
			}
		}
		#endregion
	}
}
