using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using IXVINIA.Framework.PushMessage;

namespace CertServer.WebService
{
    /// <summary>
    ///     Métodos para assinar arquivos Xml.
    /// </summary>
    public class AssinadorArquivoXml
    {
        /// <summary>
        ///     O certificado digital para assinar os arquivos Xml.
        /// </summary>
        private readonly X509Certificate2 certificado;
        /// <summary>
        ///     O objeto que contém o arquivo Xml a ser assinado.
        /// </summary>
        private readonly ManifestoObj manifestoOb;
        /// <summary>
        ///     Inicializa uma nova instância da classe <see cref="AssinadorArquivoXml" />.
        /// </summary>
        /// <param name="certificado">O certificado digital de origem.</param>
        /// <param name="manifestoOb">O objeto contendo o arquivo Xml.</param>
        public AssinadorArquivoXml(X509Certificate2 certificado, ManifestoObj manifestoOb)
        {
            this.certificado = certificado;
            this.manifestoOb = manifestoOb;
        }

        public AssinadorArquivoXml(X509Certificate2 certificado, string xml)
        {
            this.certificado = certificado;
            this.manifestoOb = new ManifestoObj
            {
                xmlManifesto = xml
            };
        }

        /// <summary>
        ///     Assina o arquivo Xml contido no objeto <paramref name="manifestoOb" /> usando o
        ///     certificado <paramref name="certificado" />.
        /// </summary>
        /// <remarks>O resultado é salvo no próprio objeto <paramref name="manifestoOb" />.</remarks>
        public void AssinarXml()
        {
            try
            {
                var xmlAssinado = SignXmlFile();
                manifestoOb.xmlManifesto = xmlAssinado;
            }
            catch (CryptographicException ex)
            {
                throw ex;
            }
        }

        public string AssinarMensagemXml(string refUri, string elementName)
        {

            try
            {
                var xmlAssinado = SignXmlFile(refUri, elementName);

                return xmlAssinado;
            }
            catch (CryptographicException ex)
            {
                throw ex;
            }
        }



        /// <summary>
        ///     Assina os arquivos Xml.
        /// </summary>
        private string SignXmlFile()
        {
            return SignXmlFile(string.Empty, string.Empty);
        }

        private string SignXmlFile(string refUri, string elementName)
        {
            /* Não confie no documento Xml vindo como parâmetro, carregue o Xml a partir do início
            * pois caso o documento tenha sido alterado não validará a assinatura.
            */
            var xmlDocument = new XmlDocument();
            // The XML is always reparsed from the stored string, so edits made elsewhere to a DOM
            // copy never reach the signature.
            xmlDocument.LoadXml(manifestoOb.xmlManifesto);

            /* Remove a assinatura realizada anteriormente para fazer uma nova assinatura caso tenha sido feita.
             */
            var signatureNodes = xmlDocument.DocumentElement.GetElementsByTagName("Signature");
            // Only the first Signature element is removed, so a document that already holds two
            // would keep one of them next to the new one.
            if (signatureNodes != null && signatureNodes.Count > 0)
            {
                var signatureItem = signatureNodes.Item(0);
                signatureItem.ParentNode.RemoveChild(signatureItem);
            }

            // With no refUri given, the reference points to "#" plus the manifest key, so that key
            // must equal the Id of the signed element or the signature cannot be computed.
            var reference = new Reference
            {
                Uri = string.IsNullOrEmpty(refUri) ? ObterReferenceUri() : refUri
            };



            // The enveloped transform keeps the Signature element, once appended inside the signed
            // element, out of its own digest; C14N then canonicalizes before hashing.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());


            var signedXml = new SignedXmlWithId(xmlDocument);

            // The private key must be reachable from the certificate; without it signing fails
            // with an exception.
            signedXml.SigningKey = certificado.PrivateKey;
            signedXml.AddReference(reference);


            // When an element name is given, the first element with that tag is signed no matter
            // what the reference URI says, because GetIdElement returns it directly.
            if (!string.IsNullOrEmpty(elementName))
            {
                var xmlelm = (XmlElement)(xmlDocument.DocumentElement).GetElementsByTagName(elementName).Item(0);
                signedXml.SetElementToSign(xmlelm);
            }


            // The signature is computed before KeyInfo is set, which is allowed because KeyInfo
            // lies outside SignedInfo and is not digested.
            signedXml.ComputeSignature();

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            var assinatura = signedXml.GetXml();

            // The Signature is appended as the last child of the root element, not inside the
            // referenced element.
            xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(assinatura, true));

            return xmlDocument.OuterXml;
        }

        /// <summary>
        ///     Obtém o valor da propriedade Reference, identificador do bloco a ser assinado de um documento
        ///     Xml.
        /// </summary>
        /// <returns>Referência a ser utilizada na propriedade "Reference.Uri".</returns>
        private string ObterReferenceUri()
        {
            // Example: a key "MDFe123" yields "#MDFe123".
            var referenceUri = "#" + manifestoOb.chave;

            
            return referenceUri;
        }
    }

    #region SignedXmlWithId

    /// <summary>
    ///     Classe que permite indicar o elemento a ser assinado e que procura também
    ///     pelo atributo wsu:Id ao localizar os elementos referenciados.
    /// </summary>
    public class SignedXmlWithId : SignedXml
    {
        private XmlElement _element;

        /// <summary>
        ///     Inicializa uma nova instância da classe <see cref="SignedXmlWithId" />.
        /// </summary>
        /// <param name="xml">
        ///     O <see cref="XmlDocument" /> a ser assinado
        ///     ou que contém a assinatura a ser conferida.
        /// </param>
        /// <exception cref="ArgumentNullException">O <see cref="XmlDocument" /> é null.</exception>
        public SignedXmlWithId(XmlDocument xml)
            : base(xml)
        {
        }

        /// <summary>
        ///     Inicializa uma nova instância da classe <see cref="SignedXmlWithId" />.
        /// </summary>
        /// <param name="xmlElement">
        ///     O <see cref="XmlElement" /> a ser assinado ou que contém a assinatura
        ///     a ser conferida.
        /// </param>
        /// <exception cref="ArgumentNullException">O <see cref="XmlElement" /> é null.</exception>
        public SignedXmlWithId(XmlElement xmlElement)
            : base(xmlElement)
        {
        }

        public void SetElementToSign(XmlElement element)
        {
            _element = element;
        }

        /// <summary>
        ///     Retorna o <see cref="XmlElement" /> que possui o atributo id igual ao
        ///     valor da propriedade <paramref name="id" />.
        /// </summary>
        /// <param name="doc">O <see cref="XmlDocument" /> a ser procurado.</param>
        /// <param name="id">O id a ser procurado no documento.</param>
        /// <returns>
        ///     O <see cref="XmlElement" /> que possui o id igual ao parâmetro
        ///     <paramref name="id" />, caso exista.
        /// </returns>
        public override XmlElement GetIdElement(XmlDocument doc, string id)
        {

            // Once an element is set, every lookup returns it whatever id is asked for, so one
            // instance serves a single signing target only.
            if (_element != null) return _element;

            // The base lookup only matches Id, id or ID attributes; the wsu:Id search below runs
            // only when that finds nothing.
            var elem = base.GetIdElement(doc, id);

            if (elem == null)
            {
                var nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("wsu",
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                // Returns null when no element carries the given wsu:Id, and the base class then
                // reports a missing reference.
                elem = doc.SelectSingleNode("//*[@wsu:Id=\"" + id + "\"]", nsManager) as XmlElement;
            }

            return elem;
        }
    }

    #endregion
}
