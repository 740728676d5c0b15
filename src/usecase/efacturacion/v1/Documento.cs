/*
 * Base for the electronic documents. It loads one COMPROBANTE row for an emitter and document id
 * from the SRVSQL_FTE connection, builds UBL 2.1 XML with the E, Monto, Parte and Ubl helpers,
 * then signs it with the emitter's certificate and uploads it. Subclasses run their steps through
 * Paso and later write Estado and UltimoError back through Actualizar; nothing reaches the table
 * before that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using domain.files;
using static domain.client.Utils;

namespace usecase.efacturacion.v1
{
    public abstract class Documento
    {
        protected static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        protected static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

        public Dictionary<string, object> Comprobante;
        public int Estado;
        public string UltimoError;
        protected readonly int id_comprobante, id_emisor;

        protected Documento(int comprobante, int emisor)
        {
            // The ids must be set before Consultar runs on the next line, because it passes them
            // as the emisor and comprobante parameters.
            id_comprobante = comprobante;
            id_emisor = emisor;
            // When no row comes back, Comprobante is empty and Estado starts at 0; Nombre and the
            // XML builders would then throw KeyNotFoundException.
            Comprobante = Consultar("q_efact_obtener_comprobante").FirstOrDefault() ?? new Dictionary<string, object>();
            Estado = Convert.ToInt32(Comprobante.ContainsKey("ESTADO") ? Comprobante["ESTADO"] : 0);
        }

        /// <summary>
        /// Example: RUC 20100000001, TIPO 01, SERIE F001 and NUMERO 42 give 20100000001-01-F001-42.
        /// </summary>
        protected string Nombre => $"{Comprobante["RUC"]}-{Comprobante["TIPO"]}-{Comprobante["SERIE"]}-{Comprobante["NUMERO"]}";

        protected List<Dictionary<string, object>> Consultar(string script)
        {
            return Query(script, new Dictionary<string, object> { { "emisor", id_emisor }, { "comprobante", id_comprobante } }, "SRVSQL_FTE");
        }

        protected Dictionary<string, object> Emisor()
        {
            // Takes the first row; an empty result throws ArgumentOutOfRangeException, which Paso
            // records when this runs inside a step.
            return Consultar("q_efact_obtener_emisor")[0];
        }

        protected string Paso(Func<string> paso)
        {
            try
            {
                return paso();
            }
            catch (Exception ex)
            {
                // Only the first failure is kept, so later steps do not overwrite its cause; the
                // empty string tells the caller that the step failed.
                UltimoError = UltimoError ?? ex.Message;
                return "";
            }
        }

        protected static string Guardar(byte[] content, string nombre)
        {
            return ServiceFiles.Upload(content, nombre, "EFacturacion", nombre).token;
        }

        protected void Actualizar(Dictionary<string, object> columnas)
        {
            Update("COMPROBANTE", $"ID_EMISOR = {id_emisor} AND ID_COMPROBANTE = {id_comprobante}", columnas, "SRVSQL_FTE");
        }

        protected static XElement E(XNamespace ns, string name, params object[] content)
        {
            return new XElement(ns + name, content);
        }

        protected static XElement Monto(string name, object monto, object moneda)
        {
            // Amounts get two decimals and a dot whatever the server culture, so 118.5 in PEN
            // becomes currencyID="PEN" with the text 118.50.
            return E(Cbc, name, new XAttribute("currencyID", moneda), Convert.ToDecimal(monto).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        protected static XElement Parte(string name, object tipoDocumento, object documento, object nombre)
        {
            return E(Cac, name, E(Cac, "Party",
                E(Cac, "PartyIdentification", E(Cbc, "ID", new XAttribute("schemeID", tipoDocumento), documento)),
                E(Cac, "PartyLegalEntity", E(Cbc, "RegistrationName", nombre))));
        }

        protected XElement Proveedor()
        {
            return Parte("AccountingSupplierParty", "6", Comprobante["RUC"], Comprobante["RAZON_SOCIAL"]);
        }

        protected static XDocument Ubl(XNamespace raiz, string nombre, params object[] content)
        {
            // The empty ExtensionContent is a placeholder that Firmar fills with the signature, so
            // it has to exist before signing.
            return new XDocument(new XElement(raiz + nombre,
                new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc), new XAttribute(XNamespace.Xmlns + "ext", Ext),
                E(Ext, "UBLExtensions", E(Ext, "UBLExtension", E(Ext, "ExtensionContent"))),
                E(Cbc, "UBLVersionID", "2.1"), content));
        }

        protected byte[] Firmar(XDocument ubl)
        {
            Dictionary<string, object> emisor = Emisor();
            X509Certificate2 certificado = new X509Certificate2(ServiceFiles.Download(Convert.ToString(emisor["TOKEN_CERTIFICADO"])).content, Convert.ToString(emisor["CLAVE_CERTIFICADO"]), X509KeyStorageFlags.Exportable);
            // Whitespace is kept so that the bytes saved at the end are the ones the digest
            // covered.
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            xml.Load(ubl.CreateReader());
            SignedXml firma = new SignedXml(xml) { SigningKey = certificado.PrivateKey };
            // An empty URI references the whole document, and the enveloped transform leaves the
            // Signature element out of the digest. That is what lets the signature be placed
            // inside the signed document afterwards.
            Reference referencia = new Reference("");
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            firma.AddReference(referencia);
            firma.KeyInfo = new KeyInfo();
            firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            firma.ComputeSignature();
            xml.GetElementsByTagName("ExtensionContent", Ext.NamespaceName)[0].AppendChild(xml.ImportNode(firma.GetXml(), true));
            MemoryStream firmado = new MemoryStream();
            xml.Save(firmado);
            return firmado.ToArray();
        }
    }
}
