/*
 * Loads the rows of an uploaded Excel sheet as movements of one company, year, month, bank and
 * account. The file is downloaded by its token and a single ClientRequest is built. Its first
 * petition runs the q_conciliacion_eliminar_movimientos script, and each further petition inserts
 * one sheet row into CONCILIACION_MOVIMIENTO. Every petition, that first one included, gets the
 * same five key columns, and the whole request goes out in one ExecuteOrThrow call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using domain.client.Helper;
using domain.files;
using OfficeOpenXml;
using static domain.client.Utils;

namespace usecase.conciliacion.v1
{
    public class ProcesarConciliacion
    {
        public static string ProcesarFormatoConciliacion(string empresa, int anio, int mes, string banco, string cuenta, string archivo)
        {
            FileResult file = ServiceFiles.Download(archivo);
            ClientRequest request = new ClientRequest();
            request.petitions.Add(new ClientRequest.Petition());
            // Petition 0 is the script; the key columns added in the loop further down reach it
            // too, and the count in the returned message subtracts it.
            request.petitions[0].add_item("script", "q_conciliacion_eliminar_movimientos", "value");
            // One GetNextId action object is shared by the ITEM item of every row, and its columns
            // argument names the five key columns that each petition later receives.
            ClientRequest.Petition.ItemAction siguiente = new ClientRequest.Petition.ItemAction
            {
                name = "GetNextId",
                args = new List<ClientRequest.Petition.ItemPetition> { new ClientRequest.Petition.ItemPetition { name = "columns", value = "C_EMPRESA,ANIO,MES,C_BANCO,C_CUENTA" } }
            };
            using (ExcelPackage package = new ExcelPackage(file.GetStream()))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.First();
                // Row 1 is skipped as a header. An empty sheet has a null Dimension, so the bound
                // falls to 1 and no row is added.
                for (int row = 2; row <= (sheet.Dimension?.End.Row ?? 1); row++)
                {
                    ClientRequest.Petition movimiento = new ClientRequest.Petition { type = 1, table = "CONCILIACION_MOVIMIENTO" };
                    movimiento.items.Add(new ClientRequest.Petition.ItemPetition { name = "ITEM", action = siguiente });
                    movimiento.add_item("FECHA", sheet.Cells[row, 1].GetValue<DateTime>(), "value");
                    movimiento.add_item("DESCRIPCION", sheet.Cells[row, 2].Text, "value");
                    movimiento.add_item("MONTO", sheet.Cells[row, 3].GetValue<decimal>(), "value");
                    request.petitions.Add(movimiento);
                }
            }
            foreach (ClientRequest.Petition petition in request.petitions)
            {
                petition.add_item("C_EMPRESA", empresa, "value");
                petition.add_item("ANIO", anio, "value");
                petition.add_item("MES", mes, "value");
                petition.add_item("C_BANCO", banco, "value");
                petition.add_item("C_CUENTA", cuenta, "value");
            }
            ExecuteOrThrow(request);
            // Example: a header plus 3 data rows gives 4 petitions and the message "Se cargaron 3
            // movimientos."
            return $"Se cargaron {request.petitions.Count - 1} movimientos.";
        }
    }
}
