using System;
using System.Collections.Generic;
using domain.client.Helper;
using static domain.client.Utils;

namespace domain.files
{
    public class ServiceFiles
    {
        public static FileResult Upload(byte[] bytes, string filename, string directory = null)
        {
            FileResult file = new FileResult { token = Guid.NewGuid().ToString(), nameFile = filename, length = bytes.Length, content = bytes };
            ClientRequest request = new ClientRequest { connectTo = "SRVSQL_FILE" };
            request.petitions.Add(new ClientRequest.Petition { type = 1, table = "W_ARCHIVO" });
            request.petitions[0].add_item("TOKEN", file.token, "value");
            request.petitions[0].add_item("NOMBRE", filename, "value");
            request.petitions[0].add_item("LONGITUD", file.length, "value");
            request.petitions[0].add_item("CONTENIDO", bytes, "value");
            request.petitions[0].add_item("DIRECTORIO", directory, "value");
            request.petitions[0].add_item("FEC_CREAC", DateTime.Now, "value");
            ExecuteOrThrow(request);
            return file;
        }

        public static FileResult Download(string id)
        {
            return Download(id, "SRVSQL_FILE", "W_ARCHIVO");
        }

        public static FileResult Download(string id, string connectTo, string table)
        {
            ClientRequest request = new ClientRequest { connectTo = connectTo };
            request.petitions.Add(new ClientRequest.Petition());
            request.petitions[0].add_item("script", "q_gbl_obtener_" + table.ToLower(), "value");
            request.petitions[0].add_item("token", id, "value");
            List<ClientResponse> response = ExecuteOrThrow(request);
            if (response[0].rowsCount == 0)
            {
                throw new KeyNotFoundException($"No existe el archivo {id}.");
            }
            Dictionary<string, object> row = response[0].rows[0];
            byte[] content = (byte[])row["CONTENIDO"];
            return new FileResult { token = id, nameFile = row["NOMBRE"].ToString(), length = content.Length, content = content };
        }
    }
}
