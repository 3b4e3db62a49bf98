using System;
using System.IO;
using System.Xml.Serialization;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    ///     This class has the xml to and from object functions
    /// </summary>
    public class XMLObjectStreamer<T>
    {
        /// <summary>
        ///     This function converts an xml to an object.
        /// </summary>
        /// <param name="xml"> xml to be converted </param>
        /// <returns> the object from xml </returns>
        public static T XmlToObject(string xml)
        {
            // Any failure, including null xml, is logged and default(T) is returned, so callers
            // see null or zero instead of an exception.
            T o;
            o = default(T);
            StringReader sr = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                sr = new StringReader(xml);
                o = (T)serializer.Deserialize(sr);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteWarning(ex);
                // The input XML is logged to show what failed to parse.
                ApplicationLog.WriteWarning("XML=" + xml);
            }
            finally
            {
                // sr stays null when the failure happened before the reader was created.
                if (sr != null)
                {
                    sr.Close();
                }
            }
            return o;
        }

        /// <summary>
        ///     This function converts the object to xml
        /// </summary>
        /// <param name="def"> object to be converted to xml </param>
        /// <returns> xml </returns>
        public static string ObjectToXml(T def)
        {
            // Stays null when serialization throws, and that null is returned.
            string xmlString = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                var textWriter = new StringWriter();

                serializer.Serialize(textWriter, def);

                // The builder holds exactly the text the serializer wrote.
                xmlString = textWriter.GetStringBuilder().ToString();
                textWriter.Close();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteWarning(ex);
            }
            return xmlString;
        }
    }
}
