/*
 * Stores and fetches files in the W_ARCHIVO table through the SRVSQL_FILE connection. When Upload
 * gets a token, it first runs the deletion script for that token and then inserts the new row,
 * both inside a TransactionScope. Download runs a script named after the table and rebuilds a
 * FileResult from the first row.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using domain.client.Helper;
using static domain.client.Utils;

namespace domain.files
{
    public class ServiceFiles
    {
        public static FileResult Upload(byte[] bytes, string filename, string directory = null, string token = null)
        {
            // A given token is reused, so the stored file with that token is replaced; otherwise a
            // new Guid identifies the file.
            FileResult file = new FileResult { token = token ?? Guid.NewGuid().ToString(), nameFile = filename, length = bytes.Length, content = bytes };
            ClientRequest request = new ClientRequest { connectTo = "SRVSQL_FILE" };
            if (token != null)
            {
                request.petitions.Add(new ClientRequest.Petition());
                request.petitions[0].add_item("script", "q_gbl_eliminar_w_archivo", "value");
                request.petitions[0].add_item("token", token, "value");
            }
            ClientRequest.Petition archivo = new ClientRequest.Petition { type = 1, table = "W_ARCHIVO" };
            archivo.add_item("TOKEN", file.token, "value");
            archivo.add_item("NOMBRE", filename, "value");
            archivo.add_item("LONGITUD", file.length, "value");
            archivo.add_item("CONTENIDO", bytes, "value");
            archivo.add_item("DIRECTORIO", directory, "value");
            archivo.add_item("FEC_CREAC", DateTime.Now, "value");
            request.petitions.Add(archivo);
            // ExecuteOrThrow throws after all petitions have run if any failed, so Complete is
            // skipped and the scope is disposed without completing.
            using (TransactionScope scope = new TransactionScope())
            {
                ExecuteOrThrow(request);
                scope.Complete();
            }
            return file;
        }

        public static FileResult Download(string id)
        {
            return Download(id, "SRVSQL_FILE", "W_ARCHIVO");
        }

        public static FileResult Download(string id, string connectTo, string table)
        {
            // The script name comes from the table: W_ARCHIVO gives q_gbl_obtener_w_archivo,
            // called with the token parameter.
            List<Dictionary<string, object>> response = Query("q_gbl_obtener_" + table.ToLower(), new Dictionary<string, object> { { "token", id } }, connectTo);
            if (response.Count == 0)
            {
                throw new KeyNotFoundException($"No existe el archivo {id}.");
            }
            Dictionary<string, object> row = response[0];
            // CONTENIDO must come back as a byte array and NOMBRE must be non-null; length is
            // taken from the bytes read.
            byte[] content = (byte[])row["CONTENIDO"];
            return new FileResult { token = id, nameFile = row["NOMBRE"].ToString(), length = content.Length, content = content };
        }
    }
}
