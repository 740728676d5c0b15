/*
 * Base for the summary submissions, RA in VoidedDocuments and RC in SummaryDocument, each covering
 * one COMPROBANTE. GenerarXML builds the shared header, lets the subclass add its single line
 * through Xml, signs and uploads the result and sets Estado 2. GenerarTicket sends that file and
 * keeps the returned ticket with Estado 3, and CheckTicket asks for the ticket's status and sets 8
 * or 4. ActualizarComprobante then persists the ticket and the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using domain.files;
using usecase.sunat.services.Helper;

namespace usecase.efacturacion.v1
{
    public abstract class Resumen : Documento
    {
        protected static readonly XNamespace Sac = "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1";
        private readonly string tipo;
        private string ticket;

        protected Resumen(int comprobante, int emisor, string tipo) : base(comprobante, emisor)
        {
            this.tipo = tipo;
            // The ticket is restored from TICKET_BAJA so that CheckTicket can run on a new
            // instance; a missing column gives an empty string.
            ticket = Convert.ToString(Comprobante.ContainsKey("TICKET_BAJA") ? Comprobante["TICKET_BAJA"] : null);
        }

        /// <summary>
        /// Depends on today's date: RUC 20100000001, RA and id 57 give 20100000001-RA-yyyyMMdd-57
        /// with today's date. GenerarTicket must therefore run on the same day as GenerarXML, or it
        /// downloads a name that was never uploaded.
        /// </summary>
        private string NombreResumen => $"{Comprobante["RUC"]}-{tipo}-{DateTime.Today:yyyyMMdd}-{id_comprobante}";

        protected abstract XDocument Xml(params object[] cabecera);

        public string GenerarXML()
        {
            return Paso(() =>
            {
                // The header elements reach the subclass's Xml as cabecera; ReferenceDate is the
                // comprobante's FECHA, while IssueDate is today.
                string url = Guardar(Firmar(Xml(
                    E(Cbc, "CustomizationID", "1.0"),
                    E(Cbc, "ID", $"{tipo}-{DateTime.Today:yyyyMMdd}-{id_comprobante}"),
                    E(Cbc, "ReferenceDate", Convert.ToDateTime(Comprobante["FECHA"]).ToString("yyyy-MM-dd")),
                    E(Cbc, "IssueDate", DateTime.Today.ToString("yyyy-MM-dd")),
                    Proveedor())), NombreResumen + ".xml");
                Estado = 2;
                return url;
            });
        }

        public string GenerarTicket()
        {
            return Paso(() =>
            {
                // The ticket lives only in this field until ActualizarComprobante writes
                // TICKET_BAJA.
                ticket = BillService.SendSummary(Emisor(), NombreResumen, ServiceFiles.Download(NombreResumen + ".xml").content);
                Estado = 3;
                return ticket;
            });
        }

        public string CheckTicket()
        {
            return Paso(() =>
            {
                byte[] cdr = BillService.GetStatus(Emisor(), ticket);
                XDocument respuesta = XDocument.Load(new MemoryStream(cdr));
                string codigo = BillService.Valor(respuesta, "ResponseCode");
                Estado = codigo == "0" ? 8 : 4;
                UltimoError = codigo == "0" ? null : $"{codigo} - {BillService.Valor(respuesta, "Description")}";
                // This CDR name uses the ticket instead of the date.
                return Guardar(cdr, $"R-{Comprobante["RUC"]}-{tipo}-{id_comprobante}-{ticket}.xml");
            });
        }

        public void ActualizarComprobante()
        {
            Dictionary<string, object> columnas = new Dictionary<string, object> { { "TICKET_BAJA", ticket }, { "ULTIMO_ERROR", UltimoError } };
            // ESTADO is written only for 8, so after a failure code the stored ESTADO stays as it
            // was while ULTIMO_ERROR is set. A null error after success is written too.
            if (Estado == 8)
            {
                columnas.Add("ESTADO", 8);
            }
            Actualizar(columnas);
        }
    }

    public class VoidedDocuments : Resumen
    {
        public VoidedDocuments(int comprobante, int emisor) : base(comprobante, emisor, "RA")
        {
        }

        protected override XDocument Xml(params object[] cabecera)
        {
            // Exactly one line, LineID 1, for the loaded comprobante, with a fixed void reason
            // text.
            return Ubl("urn:sunat:names:specification:ubl:peru:schema:xsd:VoidedDocuments-1", "VoidedDocuments", cabecera,
                E(Sac, "VoidedDocumentsLine",
                    E(Cbc, "LineID", 1),
                    E(Cbc, "DocumentTypeCode", Comprobante["TIPO"]),
                    E(Sac, "DocumentSerialID", Comprobante["SERIE"]),
                    E(Sac, "DocumentNumberID", Comprobante["NUMERO"]),
                    E(Sac, "VoidReasonDescription", "ANULACION DE LA OPERACION")));
        }
    }

    public class SummaryDocument : Resumen
    {
        public SummaryDocument(int comprobante, int emisor) : base(comprobante, emisor, "RC")
        {
        }

        protected override XDocument Xml(params object[] cabecera)
        {
            object moneda = Comprobante["MONEDA"];
            return Ubl("urn:sunat:names:specification:ubl:peru:schema:xsd:SummaryDocuments-1", "SummaryDocuments", cabecera,
                E(Sac, "SummaryDocumentsLine",
                    E(Cbc, "LineID", 1),
                    E(Cbc, "DocumentTypeCode", Comprobante["TIPO"]),
                    E(Cbc, "ID", $"{Comprobante["SERIE"]}-{Comprobante["NUMERO"]}"),
                    E(Cac, "Status", E(Cbc, "ConditionCode", 3)),
                    Monto("TotalAmount", Comprobante["MONTO"], moneda),
                    E(Cac, "TaxTotal", Monto("TaxAmount", Comprobante["IGV"], moneda))));
        }
    }
}
