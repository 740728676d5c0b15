/*
 * Checks a document against the SunatConsultaUrl endpoint and returns every scalar property of the
 * JSON answer in one flat dictionary.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace usecase.sunat.services.Helper
{
    public class ValidateInvoice
    {
        public static Dictionary<string, object> ValidarComprobante(string ruc, string ruc_cliente, string tipo, string serie, string numero, string fecha, string monto)
        {
            string query = string.Join("&", new Dictionary<string, string> { { "numRuc", ruc }, { "rucCliente", ruc_cliente }, { "codComp", tipo }, { "numeroSerie", serie }, { "numero", numero }, { "fechaEmision", fecha }, { "monto", monto } }
                .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value ?? "")));
            using (HttpClient http = new HttpClient())
            {
                JObject answer = JObject.Parse(http.GetStringAsync(ConfigurationManager.AppSettings["SunatConsultaUrl"] + "?" + query).Result);
                // Keys join the path segments and capitalize every segment after the first, so
                // data.estadoCp becomes dataEstadoCp. Scalar array items are not properties and
                // are skipped, and null parameters are sent as empty strings.
                return answer.Descendants().OfType<JProperty>().Where(p => p.Value is JValue)
                    .ToDictionary(p => string.Concat(p.Path.Split('.').Select((s, i) => i == 0 ? s : char.ToUpper(s[0]) + s.Substring(1))), p => ((JValue)p.Value).Value);
            }
        }
    }
}
