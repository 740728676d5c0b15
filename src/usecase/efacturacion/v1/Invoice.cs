/*
 * Builds, signs and sends an invoice. The constructor loads the header row, detail lines and
 * installments once. GenerarXML uploads the signed UBL Invoice as Nombre.xml and sets Estado 2;
 * GenerarCDR downloads that same file, sends it to SUNAT and stores the answer as R-Nombre.xml;
 * EnviarEmail mails the PDF from GenerarPDF together with the XML. The XML and PDF steps must
 * therefore run first. ActualizarComprobante and ActualizarPaths persist the results, and ResultQR
 * turns a sale row into QR text and an image.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Xml.Linq;
using domain.files;
using QRCoder;
using usecase.sunat.services.Helper;
using static domain.client.Utils;

namespace usecase.efacturacion.v1
{
    public class ResultQR
    {
        public string text;
        public Bitmap image;

        internal ResultQR(Dictionary<string, object> venta)
        {
            // Each of the nine columns is followed by "|", the last one included. A DateTime
            // becomes yyyy-MM-dd, a decimal gets two decimals with a dot (IGV 18 gives "18.00|"),
            // and anything else uses ToString. A missing column throws KeyNotFoundException.
            text = string.Concat(new[] { "RUC", "TIPO", "SERIE", "NUMERO", "IGV", "MONTO", "FECHA", "TIPO_DOC_CLIENTE", "RUC_CLIENTE" }.Select(c => (venta[c] is DateTime fecha ? fecha.ToString("yyyy-MM-dd") : venta[c] is decimal monto ? monto.ToString("0.00", CultureInfo.InvariantCulture) : venta[c]) + "|"));
            image = new QRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q)).GetGraphic(4);
        }
    }

    public class Invoice : Documento
    {
        private static readonly XNamespace Raiz = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";

        public List<Dictionary<string, object>> DetalleComprobante;
        public List<Dictionary<string, object>> CuotasComprobante;

        public Invoice(int comprobante, int emisor) : base(comprobante, emisor)
        {
            DetalleComprobante = Consultar("q_efact_obtener_comprobante_detalle");
            CuotasComprobante = Consultar("q_efact_obtener_comprobante_cuotas");
        }

        /// <summary>
        /// GenerarCDR and EnviarEmail download files by these names, so they must match what
        /// GenerarXML and GenerarPDF uploaded.
        /// </summary>
        public string GeneratePathArchivoXml => Nombre + ".xml";
        public string GeneratePathArchivoPdf => Nombre + ".pdf";
        public string GeneratePathArchivoCDR => "R-" + Nombre + ".xml";

        public string GenerarXML()
        {
            return Paso(() =>
            {
                object moneda = Comprobante["MONEDA"];
                // The taxable value is the total minus IGV: MONTO 118.00 with IGV 18.00 gives
                // 100.00, used as LineExtensionAmount and TaxableAmount.
                decimal valor = Convert.ToDecimal(Comprobante["MONTO"]) - Convert.ToDecimal(Comprobante["IGV"]);
                // Without installments, a single Contado term is written. With them, a Credito
                // term carries the full MONTO and is followed by one term per row, whose ID is
                // Cuota plus the number in three digits (a numeric CUOTA of 1 gives Cuota001).
                XDocument ubl = Ubl(Raiz, "Invoice",
                    E(Cbc, "CustomizationID", "2.0"),
                    E(Cbc, "ID", $"{Comprobante["SERIE"]}-{Comprobante["NUMERO"]}"),
                    E(Cbc, "IssueDate", Convert.ToDateTime(Comprobante["FECHA"]).ToString("yyyy-MM-dd")),
                    E(Cbc, "InvoiceTypeCode", new XAttribute("listID", "0101"), Comprobante["TIPO"]),
                    E(Cbc, "DocumentCurrencyCode", moneda),
                    Proveedor(),
                    Parte("AccountingCustomerParty", Comprobante["TIPO_DOC_CLIENTE"], Comprobante["RUC_CLIENTE"], Comprobante["NOMBRE_CLIENTE"]),
                    CuotasComprobante.Count == 0
                        ? E(Cac, "PaymentTerms", E(Cbc, "ID", "FormaPago"), E(Cbc, "PaymentMeansID", "Contado"))
                        : E(Cac, "PaymentTerms", E(Cbc, "ID", "FormaPago"), E(Cbc, "PaymentMeansID", "Credito"), Monto("Amount", Comprobante["MONTO"], moneda)),
                    CuotasComprobante.Select(c => E(Cac, "PaymentTerms", E(Cbc, "ID", "FormaPago"), E(Cbc, "PaymentMeansID", $"Cuota{c["CUOTA"]:000}"), Monto("Amount", c["MONTO"], moneda),
                        E(Cbc, "PaymentDueDate", Convert.ToDateTime(c["FECHA_VENCIMIENTO"]).ToString("yyyy-MM-dd")))),
                    Impuesto(valor, Comprobante["IGV"], moneda),
                    E(Cac, "LegalMonetaryTotal", Monto("LineExtensionAmount", valor, moneda), Monto("TaxInclusiveAmount", Comprobante["MONTO"], moneda), Monto("PayableAmount", Comprobante["MONTO"], moneda)),
                    DetalleComprobante.Select(d => E(Cac, "InvoiceLine",
                        E(Cbc, "ID", d["ITEM"]),
                        E(Cbc, "InvoicedQuantity", new XAttribute("unitCode", "NIU"), d["CANTIDAD"]),
                        Monto("LineExtensionAmount", d["VALOR_VENTA"], moneda),
                        Impuesto(d["VALOR_VENTA"], d["IGV"], moneda),
                        E(Cac, "Item", E(Cbc, "Description", d["DESCRIPCION"])),
                        E(Cac, "Price", Monto("PriceAmount", d["PRECIO_UNITARIO"], moneda)))));
                // Estado becomes 2 only after signing and upload both succeed; if either throws,
                // Paso leaves Estado as loaded.
                string url = Guardar(Firmar(ubl), GeneratePathArchivoXml);
                Estado = 2;
                return url;
            });
        }

        private static XElement Impuesto(object valor, object igv, object moneda)
        {
            return E(Cac, "TaxTotal", Monto("TaxAmount", igv, moneda), E(Cac, "TaxSubtotal", Monto("TaxableAmount", valor, moneda), Monto("TaxAmount", igv, moneda),
                E(Cac, "TaxCategory", E(Cac, "TaxScheme", E(Cbc, "ID", "1000"), E(Cbc, "Name", "IGV"), E(Cbc, "TaxTypeCode", "VAT")))));
        }

        public string GenerarCDR()
        {
            return Paso(() =>
            {
                // Sends the stored file rather than rebuilding the XML, so this step fails until
                // GenerarXML has succeeded for this Nombre.
                byte[] cdr = BillService.SendBill(Emisor(), Nombre, ServiceFiles.Download(GeneratePathArchivoXml).content);
                XDocument respuesta = XDocument.Load(new MemoryStream(cdr));
                string codigo = BillService.Valor(respuesta, "ResponseCode");
                // Code "0" gives Estado 3 and clears UltimoError, even an error kept by an earlier
                // step; any other code gives 4 and "code - description". The CDR is saved in both
                // cases.
                Estado = codigo == "0" ? 3 : 4;
                UltimoError = codigo == "0" ? null : $"{codigo} - {BillService.Valor(respuesta, "Description")}";
                return Guardar(cdr, GeneratePathArchivoCDR);
            });
        }

        public string GenerarPDF()
        {
            // Only the QR text is passed to the format, not the bitmap.
            return Paso(() => Guardar(ServiceFormats.CreateFormatPDF("formato_comprobante_electronico", Nombre, new Dictionary<string, object>
            {
                { "cabecera", Comprobante }, { "detalle", DetalleComprobante }, { "cuotas", CuotasComprobante }, { "qr", new ResultQR(Comprobante).text }
            }, "A4").content, GeneratePathArchivoPdf));
        }

        public void ActualizarComprobante()
        {
            Actualizar(new Dictionary<string, object> { { "ESTADO", Estado }, { "ULTIMO_ERROR", UltimoError } });
        }

        public void ActualizarPaths()
        {
            // Writes the computed names, not upload tokens, whether or not the files were
            // produced.
            Actualizar(new Dictionary<string, object> { { "ARCHIVO_XML", GeneratePathArchivoXml }, { "ARCHIVO_PDF", GeneratePathArchivoPdf }, { "ARCHIVO_CDR", GeneratePathArchivoCDR } });
        }

        public string EnviarEmail(string emails)
        {
            return Paso(() =>
            {
                // Entries split on commas or semicolons are trimmed and joined with commas, so " a
                // ; b, " gives "a,b". When none remain, EMAIL_CLIENTE is used; a null argument
                // throws inside Paso.
                string para = string.Join(",", emails.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).DefaultIfEmpty(Convert.ToString(Comprobante["EMAIL_CLIENTE"])));
                using (MailMessage mensaje = new MailMessage { Subject = $"Comprobante electrónico {Comprobante["SERIE"]}-{Comprobante["NUMERO"]} de {Comprobante["RAZON_SOCIAL"]}", Body = $"Adjuntamos el comprobante electrónico {Nombre}." })
                using (SmtpClient smtp = new SmtpClient())
                {
                    mensaje.To.Add(para);
                    foreach (string archivo in new[] { GeneratePathArchivoPdf, GeneratePathArchivoXml })
                    {
                        mensaje.Attachments.Add(new Attachment(ServiceFiles.Download(archivo).GetStream(), archivo));
                    }
                    SmtpSection config = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    mensaje.From = new MailAddress(config.From);
                    smtp.DeliveryMethod = config.DeliveryMethod;
                    // The pickup folder is resolved under the application's base directory and
                    // created before sending, so the configured pickup directory must be present
                    // or the step throws.
                    smtp.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.SpecifiedPickupDirectory.PickupDirectoryLocation);
                    Directory.CreateDirectory(smtp.PickupDirectoryLocation);
                    smtp.Send(mensaje);
                }
                return para;
            });
        }

        public ResultQR GenerarQR()
        {
            return new ResultQR(Comprobante);
        }

        public ResultQR GenerarQRLocal(string empresa, string venta)
        {
            // Unlike GenerarQR, the row comes from q_efact_obtener_venta_local on Query's default
            // connection, and it must carry the same nine columns.
            return new ResultQR(Query("q_efact_obtener_venta_local", new Dictionary<string, object> { { "empresa", empresa }, { "venta", venta } })[0]);
        }
    }
}
