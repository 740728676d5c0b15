/*
 * Shortcuts over ClientRequest for one-off work. Query runs a single script petition and returns
 * its rows, and Update runs a single update petition. Both go through ExecuteOrThrow, which turns
 * the collected errors into an exception. GetQueryToExcelDownload passes the query rows to
 * ExcelWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using domain.client.Helper;
using global.helper.Excel;

namespace domain.client
{
    public class Utils
    {
        public static List<ClientResponse> ExecuteOrThrow(ClientRequest request)
        {
            List<ClientResponse> response = request.Execute();
            // Checked only after Execute has run every petition, so work done by the petitions
            // that succeeded is not undone when this throws; the message joins all error messages
            // with spaces.
            if (request.errores.Count != 0)
            {
                throw new Exception(string.Join(" ", request.errores.Select(e => e.message)));
            }
            return response;
        }

        public static List<Dictionary<string, object>> Query(string script, Dictionary<string, object> parameters, string connectTo = "")
        {
            ClientRequest request = new ClientRequest { connectTo = connectTo };
            request.petitions.Add(new ClientRequest.Petition());
            // The script item goes first but is never bound as a parameter, because the query step
            // skips it.
            request.petitions[0].add_item("script", script, "value");
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                request.petitions[0].add_item(parameter.Key, parameter.Value, "value");
            }
            // Index 0 is the only petition.
            return ExecuteOrThrow(request)[0].rows;
        }

        public static void Update(string table, string condition, Dictionary<string, object> columns, string connectTo = "")
        {
            ClientRequest request = new ClientRequest { connectTo = connectTo };
            // condition takes the form COL = value, optionally joined with and; it is parsed into
            // key parameters rather than pasted into the SQL.
            request.petitions.Add(new ClientRequest.Petition { type = 2, table = table, condition = condition });
            foreach (KeyValuePair<string, object> column in columns)
            {
                request.petitions[0].add_item(column.Key, column.Value, "value");
            }
            ExecuteOrThrow(request);
        }

        public static Stream GetQueryToExcelDownload(string script, Dictionary<string, object> parameters)
        {
            return ExcelWriter.Write(Query(script, parameters));
        }
    }
}
