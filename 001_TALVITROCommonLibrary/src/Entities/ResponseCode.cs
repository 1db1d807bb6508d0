/*
 * XmlSerializer model of a code table: a ResponseCode element holds Code elements with id and
 * description attributes, and GetDescription looks up a description by id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace TALVITRO.CommonLibrary.Entities
{
    [XmlRoot(ElementName = "Code")]
    public class Code
    {
        [XmlAttribute(AttributeName = "id")]
        public String Id { get; set; }
        [XmlAttribute(AttributeName = "description")]
        public String Description { get; set; }
    }
    /// <summary>
    /// Administra La Carga de los códigos de respuesta.
    /// </summary>
    [XmlRoot(ElementName = "ResponseCode")]
    public class ResponseCode
    {
        [XmlElement(ElementName = "Code")]
        public List<Code> Code { get; set; }
        public string GetDescription(String idCode)
        {
            if (!String.IsNullOrEmpty(idCode))
            {
                // The id is zero-padded to three digits before matching, so "5" finds id "005".
                // The first match wins, and no match returns empty text.
                var code = Code.Find(x => x.Id == idCode.PadLeft(3, '0'));
                return code != null ? code.Description : String.Empty;
            }
            return String.Empty;
        }
    }
}
