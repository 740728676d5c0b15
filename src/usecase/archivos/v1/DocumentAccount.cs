/*
 * Registers a batch of stored invoice XML files for an audit process. ProcesarDocumento loads the
 * process header and its file list, downloads and parses each file, and inserts one AUD_DOCUMENTO
 * row per file. It writes progress lines to AUD_PROCESO_LOG and finally updates the process with
 * the file and error counts. Each Registrar call is a separate request, so a file's insert and its
 * log line run apart, and a failing file is counted and logged while the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using domain.client.Helper;
using domain.files;
using usecase.sunat.services.Helper;
using static domain.client.Utils;

namespace usecase.archivos.v1
{
    public class DocumentAccount
    {
        public static void ProcesarDocumento(string empresa, string tipo, string proceso)
        {
            Dictionary<string, object> parametros = new Dictionary<string, object> { { "empresa", empresa }, { "proceso", proceso } };
            // Index 0 assumes the process exists; an empty result throws before any log line is
            // written.
            Dictionary<string, object> cabecera = Query("q_aud_obtener_proceso", parametros)[0];
            List<Dictionary<string, object>> archivos = Query("q_aud_obtener_archivos_proceso", parametros);
            Registrar(Log(cabecera, "PROCESO", $"Inicio del proceso: {archivos.Count} archivos del libro {tipo}."));
            int errores = 0;
            foreach (Dictionary<string, object> archivo in archivos)
            {
                try
                {
                    FileResult file = ServiceFiles.Download(Convert.ToString(archivo["TOKEN"]));
                    XDocument xml = XDocument.Load(file.GetStream());
                    // The invoice ID is split on '-': F001-123 gives SERIE F001 and NUMERO 123,
                    // while an ID without a dash fails at id[1] and lands in the catch.
                    string[] id = BillService.Valor(xml, "ID").Split('-');
                    ClientRequest.Petition documento = new ClientRequest.Petition { type = 1, table = "AUD_DOCUMENTO" };
                    // Without a columns arg, NextId takes the maximum ID_DOCUMENTO over the whole
                    // table plus one.
                    documento.items.Add(new ClientRequest.Petition.ItemPetition { name = "ID_DOCUMENTO", action = new ClientRequest.Petition.ItemAction { name = "GetNextId" } });
                    // FECHA and MONTO are parsed with the invariant culture, so the result does
                    // not depend on the server's culture settings; RUC comes from the first
                    // AccountingSupplierParty element, and First throws if there is none.
                    foreach (KeyValuePair<string, object> columna in new Dictionary<string, object> { { "C_EMPRESA", empresa }, { "LIBRO", tipo }, { "ANIO", cabecera["ANIO"] }, { "MES", cabecera["MES"] },
                        { "ID_PROCESO", cabecera["ID_PROCESO"] }, { "TOKEN", file.token }, { "TIPO_COMPROBANTE", BillService.Valor(xml, "InvoiceTypeCode") }, { "SERIE", id[0] }, { "NUMERO", id[1] },
                        { "FECHA", DateTime.Parse(BillService.Valor(xml, "IssueDate"), CultureInfo.InvariantCulture) }, { "RUC", BillService.Valor(xml.Descendants().First(e => e.Name.LocalName == "AccountingSupplierParty"), "ID") },
                        { "MONTO", decimal.Parse(BillService.Valor(xml, "PayableAmount"), CultureInfo.InvariantCulture) } })
                    {
                        documento.add_item(columna.Key, columna.Value, "value");
                    }
                    Registrar(documento);
                    Registrar(Log(cabecera, "PROCESO", $"Archivo {file.nameFile}: comprobante {id[0]}-{id[1]} registrado."));
                }
                catch (Exception ex)
                {
                    // Any failure for this file, including a failed insert, is counted and logged,
                    // and then the next file is processed.
                    errores++;
                    Registrar(Log(cabecera, "ERRORES", $"Archivo {archivo["TOKEN"]}: {ex.Message}"));
                }
            }
            Registrar(Log(cabecera, "PROCESO", $"Fin del proceso: {archivos.Count - errores} registrados, {errores} con error."));
            // The counts are added to the same parameters the header queries used, for the update
            // script.
            parametros.Add("archivos", archivos.Count);
            parametros.Add("errores", errores);
            Query("q_aud_actualizar_proceso", parametros);
        }

        private static ClientRequest.Petition Log(Dictionary<string, object> cabecera, string tipo, string mensaje)
        {
            ClientRequest.Petition log = new ClientRequest.Petition { type = 1, table = "AUD_PROCESO_LOG" };
            log.add_item("C_EMPRESA", cabecera["C_EMPRESA"], "value");
            log.add_item("ID_PROCESO", cabecera["ID_PROCESO"], "value");
            log.items.Add(new ClientRequest.Petition.ItemPetition { name = "ITEM", action = new ClientRequest.Petition.ItemAction { name = "GetNextId", args = new List<ClientRequest.Petition.ItemPetition> { new ClientRequest.Petition.ItemPetition { name = "columns", value = "C_EMPRESA,ID_PROCESO" } } } });
            log.add_item("TIPO", tipo, "value");
            log.add_item("MENSAJE", mensaje, "value");
            log.add_item("FECHA", DateTime.Now, "value");
            return log;
        }

        private static void Registrar(params ClientRequest.Petition[] petitions)
        {
            // Uses the default connection and throws if any petition failed.
            ExecuteOrThrow(new ClientRequest { petitions = new List<ClientRequest.Petition>(petitions) });
        }
    }
}
