// Stand-in for Infralution's licensing runtime (Infralution.Licensing.ASP): the parameters of an
// encrypted license, with only the members that the project calls.
using System;
using System.IO;
using System.Xml;

namespace Infralution.Licensing.ASP
{
    /// <summary>
    /// The parameters used to generate and validate encrypted license keys
    /// </summary>
    public class EncryptedLicenseParameters
    {
        /// <summary>
        /// The secret that keys are generated from
        /// </summary>
        public string ProductPassword { get; set; }

        /// <summary>
        /// The largest serial number a key may have
        /// </summary>
        public int MaxSerialNo { get; set; } = int.MaxValue;

        /// <summary>
        /// The XML element name of these parameters
        /// </summary>
        protected virtual string ElementName { get { return "EncryptedLicenseParameters"; } }

        /// <summary>
        /// Read the parameters from their element, leaving the reader after it
        /// </summary>
        public void Read(XmlReader reader)
        {
            reader.MoveToContent();
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(ElementName);
            if (isEmpty) return;
            while (reader.IsStartElement())
            {
                if (!ReadElement(reader)) reader.Skip();
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Read one element of the parameters; returns false if the element is not known
        /// </summary>
        protected virtual bool ReadElement(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "ProductPassword": ProductPassword = reader.ReadElementString(); return true;
                case "MaxSerialNo": MaxSerialNo = reader.ReadElementContentAsInt(); return true;
            }
            return false;
        }

        /// <summary>
        /// Write the elements of the parameters
        /// </summary>
        protected virtual void WriteElements(XmlWriter writer, bool includeGenerationParameters, bool includeServerParameters)
        {
            if (includeGenerationParameters && ProductPassword != null)
            {
                writer.WriteElementString("ProductPassword", ProductPassword);
            }
            writer.WriteElementString("MaxSerialNo", MaxSerialNo.ToString());
        }

        /// <summary>
        /// Write the parameters as an XML string
        /// </summary>
        protected string WriteToString(bool includeGenerationParameters, bool includeServerParameters)
        {
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(ElementName);
                WriteElements(writer, includeGenerationParameters, includeServerParameters);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// Write the parameters as an XML string
        /// </summary>
        /// <param name="includeGenerationParameters">true to include the secret used to generate keys</param>
        public string WriteToString(bool includeGenerationParameters)
        {
            return WriteToString(includeGenerationParameters, false);
        }
    }

    /// <summary>
    /// The parameters of an authenticated license: the encrypted license parameters and the
    /// Authentication Server that keys are authenticated with
    /// </summary>
    public class AuthenticatedLicenseParameters : EncryptedLicenseParameters
    {
        /// <summary>
        /// The URL of the Authentication Server
        /// </summary>
        public string AuthenticationServerURL { get; set; }

        protected override string ElementName { get { return "AuthenticatedLicenseParameters"; } }

        protected override bool ReadElement(XmlReader reader)
        {
            if (reader.Name == "AuthenticationServerURL")
            {
                AuthenticationServerURL = reader.ReadElementString();
                return true;
            }
            return base.ReadElement(reader);
        }

        protected override void WriteElements(XmlWriter writer, bool includeGenerationParameters, bool includeServerParameters)
        {
            base.WriteElements(writer, includeGenerationParameters, includeServerParameters);
            if (includeServerParameters && AuthenticationServerURL != null)
            {
                writer.WriteElementString("AuthenticationServerURL", AuthenticationServerURL);
            }
        }

        /// <summary>
        /// Write the parameters as an XML string
        /// </summary>
        /// <param name="includeGenerationParameters">true to include the secret used to generate keys</param>
        /// <param name="includeServerParameters">true to include the Authentication Server's URL</param>
        public new string WriteToString(bool includeGenerationParameters, bool includeServerParameters)
        {
            return base.WriteToString(includeGenerationParameters, includeServerParameters);
        }
    }
}
