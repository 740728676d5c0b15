/*
 * Runs audit tasks over AUD_DOCUMENTO rows. Periodo fetches the documents for a company, book,
 * year and month range, runs a task on each in order, and then runs the checklist completion
 * script if a checklist id is given. ValidarPeriodo sends each document through ValidateInvoice
 * and stores the returned codes. ValidarPLE stores local format observations, and
 * GenerarConceptosComprobantes rebuilds each document's invoice lines from its stored XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using domain.client.Helper;
using domain.files;
using usecase.sunat.services.Helper;
using static domain.client.Utils;

namespace usecase.auditoriat.v1
{
    public class ValidaComprobante
    {
        public static void ValidarPeriodoPorId(string empresa, string documento, string libro, string detalle)
        {
            // Runs Validar on every row the script returns for one document id; no checklist
            // script runs here.
            Query("q_aud_obtener_documento", new Dictionary<string, object> { { "empresa", empresa }, { "documento", documento }, { "libro", libro } }).ForEach(Validar);
        }

        public static void ValidarPeriodo(string empresa, string libro, string anio, string mesini, string mesfin, string checklist)
        {
            Periodo(empresa, libro, anio, mesini, mesfin, checklist, Validar);
        }

        public static void ValidarPLE(string empresa, string libro, string anio, string desde, string hasta, string checklist)
        {
            // Observations are the failed rules joined with "; ", or an empty string when every
            // rule passes; the condition text is parsed by the update petition into an
            // ID_DOCUMENTO key.
            Periodo(empresa, libro, anio, desde, hasta, checklist, d => Update("AUD_DOCUMENTO", $"ID_DOCUMENTO = {Convert.ToInt32(d["ID_DOCUMENTO"])}", new Dictionary<string, object> { { "OBSERVACIONES", string.Join("; ", ReglasPLE(d)) } }));
        }

        public static void GenerarConceptosComprobantes(string empresa, string libro, string anio, string mesini, string mesfin, string checklist)
        {
            Periodo(empresa, libro, anio, mesini, mesfin, checklist, d =>
            {
                // One request per document: q_aud_eliminar_conceptos runs first with the document
                // id, then one insert per invoice line.
                ClientRequest request = new ClientRequest();
                request.petitions.Add(new ClientRequest.Petition());
                request.petitions[0].add_item("script", "q_aud_eliminar_conceptos", "value");
                request.petitions[0].add_item("documento", d["ID_DOCUMENTO"], "value");
                int item = 0;
                foreach (XElement linea in XDocument.Load(ServiceFiles.Download(Convert.ToString(d["TOKEN"])).GetStream()).Descendants().Where(e => e.Name.LocalName == "InvoiceLine"))
                {
                    ClientRequest.Petition concepto = new ClientRequest.Petition { type = 1, table = "AUD_DOCUMENTO_CONCEPTO" };
                    concepto.add_item("ID_DOCUMENTO", d["ID_DOCUMENTO"], "value");
                    // ITEM counts lines from 1 in document order, so three InvoiceLine elements
                    // give 1, 2 and 3.
                    concepto.add_item("ITEM", ++item, "value");
                    concepto.add_item("DESCRIPCION", BillService.Valor(linea, "Description"), "value");
                    concepto.add_item("CANTIDAD", BillService.Valor(linea, "InvoicedQuantity"), "value");
                    concepto.add_item("MONTO", BillService.Valor(linea, "LineExtensionAmount"), "value");
                    request.petitions.Add(concepto);
                }
                // Errors are raised only after all petitions have run, and the exception stops
                // Periodo's loop.
                ExecuteOrThrow(request);
            });
        }

        private static void Periodo(string empresa, string libro, string anio, string mesini, string mesfin, string checklist, Action<Dictionary<string, object>> tarea)
        {
            Dictionary<string, object> parametros = new Dictionary<string, object> { { "empresa", empresa }, { "libro", libro }, { "anio", anio }, { "mesini", mesini }, { "mesfin", mesfin } };
            // An exception from the task ends the loop, and the checklist script below is then not
            // run.
            Query("q_aud_obtener_documentos_periodo", parametros).ForEach(tarea);
            if (!string.IsNullOrEmpty(checklist))
            {
                Query("q_aud_terminar_checklist", new Dictionary<string, object> { { "empresa", empresa }, { "checklist", checklist } });
            }
        }

        private static void Validar(Dictionary<string, object> d)
        {
            // The date is sent as dd/MM/yyyy text and the amount in its string form; the result
            // must contain dataCodCp and dataEstCp, because the indexer below requires them.
            Dictionary<string, object> sunat = ValidateInvoice.ValidarComprobante(Convert.ToString(d["RUC"]), "", Convert.ToString(d["TIPO_COMPROBANTE"]), Convert.ToString(d["SERIE"]),
                Convert.ToString(d["NUMERO"]), Convert.ToDateTime(d["FECHA"]).ToString("dd/MM/yyyy"), Convert.ToString(d["MONTO"]));
            Update("AUD_DOCUMENTO", $"ID_DOCUMENTO = {Convert.ToInt32(d["ID_DOCUMENTO"])}", new Dictionary<string, object> { { "COD_ESTADO_SUNAT", sunat["dataCodCp"] }, { "ESTADO_SUNAT", sunat["dataEstCp"] } });
        }

        /// <summary>
        /// Lazy iterator: the rules are checked as the caller enumerates, yielding one message per
        /// failed rule.
        /// </summary>
        private static IEnumerable<string> ReglasPLE(Dictionary<string, object> d)
        {
            string ruc = Convert.ToString(d["RUC"]);
            // The || short-circuits, so the digit sum runs only on 11 digits. Each of the first
            // ten digits is multiplied by the matching digit of the literal and the products are
            // summed; the last digit must equal (11 - sum % 11) % 10, so a remainder of 3 needs 8,
            // 0 needs 1 and 1 needs 0.
            if (!Regex.IsMatch(ruc, @"^\d{11}$") || (11 - ruc.Take(10).Select((c, i) => (c - '0') * ("5432765432"[i] - '0')).Sum() % 11) % 10 != ruc[10] - '0')
                yield return "RUC no válido";
            if (Convert.ToString(d["SERIE"]).Length != 4)
                yield return "La serie debe tener 4 caracteres";
            if (!Regex.IsMatch(Convert.ToString(d["NUMERO"]), @"^\d{1,8}$"))
                yield return "El número debe tener hasta 8 dígitos";
            DateTime fecha = Convert.ToDateTime(d["FECHA"]);
            // ANIO and MES come from the document row and must match the year and month of the
            // document date.
            if (fecha.Year != Convert.ToInt32(d["ANIO"]) || fecha.Month != Convert.ToInt32(d["MES"]))
                yield return "La fecha no corresponde al periodo";
        }
    }
}
