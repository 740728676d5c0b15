/*
 * Reads exchange rates for a date range from the URL in the SbsUrl setting and wraps the returned
 * JSON array in a ResultadoEN.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace usecase.sbs.v1.UI
{
    public class SBS
    {
        public async Task<ResultadoEN> TipoCambio(string fecha_inicio, string fecha_fin)
        {
            // An empty end date repeats the start date, so the request asks for a single day.
            string fin = string.IsNullOrEmpty(fecha_fin) ? fecha_inicio : fecha_fin;
            using (HttpClient http = new HttpClient())
            {
                HttpResponseMessage response = await http.GetAsync($"{ConfigurationManager.AppSettings["SbsUrl"]}?inicio={Uri.EscapeDataString(fecha_inicio)}&fin={Uri.EscapeDataString(fin)}");
                response.EnsureSuccessStatusCode();
                // With no DataContract attributes, the serializer maps public fields by name, so
                // the JSON keys must be exactly fecha, moneda, compra and venta.
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(List<TipoCambioEN>));
                return new ResultadoEN { data = (List<TipoCambioEN>)deserializer.ReadObject(await response.Content.ReadAsStreamAsync()) };
            }
        }
    }
}
