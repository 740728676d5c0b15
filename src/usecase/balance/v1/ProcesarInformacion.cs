/*
 * Loads one integration record from the SRVSQL_MISC connection and reads its CONTENIDO text as a
 * JSON array of account lines. It inserts one balance.integracion_detalle row per line and finally
 * sets the integration's IND_ESTADO to P, all as petitions of one request.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using domain.client.Helper;
using static domain.client.Utils;

namespace usecase.balance.v1
{
    public class ProcesarInformacion
    {
        /// <summary>
        /// Shape of each JSON element; the serializer matches the public fields by name, e.g.
        /// {"cuenta":"101","debe":10.5,"haber":0}.
        /// </summary>
        public class Linea
        {
            public string cuenta;
            public decimal debe;
            public decimal haber;
        }

        public static void ProcesarInformacionPorId(string id)
        {
            List<Dictionary<string, object>> response = Query("q_balance_obtener_integracion_por_id", new Dictionary<string, object> { { "id", id } }, "SRVSQL_MISC");
            if (response.Count == 0)
            {
                throw new KeyNotFoundException($"No existe la integración {id}.");
            }
            Dictionary<string, object> integracion = response[0];
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(List<Linea>));
            // CONTENIDO must hold valid JSON for the list; malformed text throws before any
            // insert.
            List<Linea> lineas = (List<Linea>)deserializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(integracion["CONTENIDO"].ToString())));

            ClientRequest proceso = new ClientRequest { connectTo = "SRVSQL_MISC" };
            foreach (Linea linea in lineas)
            {
                // ITEM is numbered per integration by GetNextId. Petitions run one after another
                // on separate connections, so each maximum sees the lines inserted before it:
                // three lines into an empty integration get 1, 2 and 3.
                proceso.petitions.Add(new ClientRequest.Petition
                {
                    type = 1,
                    table = "balance.integracion_detalle",
                    items = new List<ClientRequest.Petition.ItemPetition>
                    {
                        new ClientRequest.Petition.ItemPetition { name = "ID_INTEGRACION", value = integracion["ID"] },
                        new ClientRequest.Petition.ItemPetition { name = "ITEM", action = new ClientRequest.Petition.ItemAction { name = "GetNextId", args = new List<ClientRequest.Petition.ItemPetition> { new ClientRequest.Petition.ItemPetition { name = "columns", value = "ID_INTEGRACION" } } } },
                        new ClientRequest.Petition.ItemPetition { name = "CUENTA", value = linea.cuenta },
                        new ClientRequest.Petition.ItemPetition { name = "DEBE", value = linea.debe },
                        new ClientRequest.Petition.ItemPetition { name = "HABER", value = linea.haber }
                    }
                });
            }
            // The condition ID = <id> is parsed into a key parameter. This runs after every detail
            // petition, even if some failed, because Execute catches errors per petition;
            // ExecuteOrThrow then throws with the collected messages.
            proceso.petitions.Add(new ClientRequest.Petition
            {
                type = 2,
                table = "balance.integracion",
                condition = $"ID = {integracion["ID"]}",
                items = new List<ClientRequest.Petition.ItemPetition> { new ClientRequest.Petition.ItemPetition { name = "IND_ESTADO", value = "P" } }
            });
            ExecuteOrThrow(proceso);
        }
    }
}
