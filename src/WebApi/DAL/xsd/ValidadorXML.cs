/*
 * Validates an XML string against five schemas embedded as assembly resources. Errors are gathered
 * through a validation callback into a flag and a message. The flag and message are instance
 * fields that nothing here resets, so one call's result carries into later calls on the same
 * instance. The method returns true when validation failed.
 */
using System;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace WebApi.DAL.xsd
{
    public class ValidadorXML
    {
        private bool isFalhaValidacao;
        /// <summary>
        /// Holds one line per schema error, prefixed once the read finishes, or the exception
        /// message.
        /// </summary>
        public string MsgFalhaValidacao;

        public bool VerificarXMLEnvio(string xml)
        {
            try
            {
                // Only this exact declaration text is removed; other forms of it stay in the
                // input.
                xml = xml.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                string xsdMDFe = "CertServer.Suporte.xsd.mdfe_v3.00.xsd";
                string xsdEnviMDFe = "CertServer.Suporte.xsd.enviMDFe_v300.xsd";
                string xsdMdfeTiposBasico = "CertServer.Suporte.xsd.mdfeTiposBasico_v3.00.xsd";
                string xsdTiposGeralMDFe = "CertServer.Suporte.xsd.tiposGeralMDFe_v3.00.xsd";
                string xsdXmldsigCoreSchema = "CertServer.Suporte.xsd.xmldsig-core-schema_v1.01.xsd";

                // A missing resource gives a null stream, making XmlReader.Create throw, which the
                // catch reports as a failure.
                System.IO.Stream xsdMDFeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xsdMDFe);
                System.IO.Stream xsdEnviMDFeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xsdEnviMDFe);
                System.IO.Stream xsdMdfeTiposBasicoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xsdMdfeTiposBasico);
                System.IO.Stream xsdTiposGeralMDFeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xsdTiposGeralMDFe);
                System.IO.Stream xsdXmldsigCoreSchemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(xsdXmldsigCoreSchema);

                XmlReaderSettings settings = new XmlReaderSettings();
                // A null namespace argument takes each schema's own target namespace.
                settings.Schemas.Add(null, XmlReader.Create(xsdEnviMDFeStream));
                settings.Schemas.Add(null, XmlReader.Create(xsdMdfeTiposBasicoStream));
                settings.Schemas.Add(null, XmlReader.Create(xsdTiposGeralMDFeStream));
                settings.Schemas.Add(null, XmlReader.Create(xsdXmldsigCoreSchemaStream));
                settings.Schemas.Add(null, XmlReader.Create(xsdMDFeStream));

                settings.ValidationType = ValidationType.Schema;
                settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ReaderValidationEventHandler);
                var buffer = Encoding.UTF8.GetBytes(xml);
                var ms = new System.IO.MemoryStream(buffer);

                XmlReader reader = XmlReader.Create(ms, settings);
                while (reader.Read()) ;

                if (isFalhaValidacao)
                {
                    MsgFalhaValidacao = "Falha nos dados do cupom: " + MsgFalhaValidacao;
                }
            }
            catch (Exception ex)
            {
                MsgFalhaValidacao = "Falha na verificação interna do cupom: " + ex.Message;
                isFalhaValidacao = true;
            }

            return isFalhaValidacao;
        }
        private void ReaderValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Warnings are ignored; only errors set the flag and add a message line.
            if (args.Severity == XmlSeverityType.Error)
            {
                this.isFalhaValidacao = true;
                this.MsgFalhaValidacao += String.Format("{0}{1}", args.Message, Environment.NewLine);
            }

        }
    }
}
