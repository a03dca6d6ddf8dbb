/*
 * Converts message objects to and from XmlSerializer XML. Decoding fills an existing object
 * instead of returning a new one.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public static class XMLDecoder
    {
        /// <summary>
        /// Fills msg from its XmlSerializer form.
        /// </summary>
        public static void ReadXml(string xml, object msg)
        {
            // Deserialize builds a separate instance of msg's runtime type.
            object read = new XmlSerializer(msg.GetType()).Deserialize(new StringReader(xml));
            // Only public fields are copied over; properties are left as they were.
            foreach (FieldInfo field in msg.GetType().GetFields())
            {
                // References are copied, so msg's lists become the lists of the deserialized
                // instance.
                field.SetValue(msg, field.GetValue(read));
            }
        }
    }

    public static class XMLEncoder
    {
        public static string encode(object msg)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(msg.GetType()).Serialize(writer, msg);
            return writer.ToString();
        }
    }
}
