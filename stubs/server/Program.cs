// Stand-in for the outside servers that services.mvc.api calls and that can't be had here.
// SBS exchange rates: GET /sbs/tipocambio?inicio=yyyy-MM-dd&fin=yyyy-MM-dd answers the rates of sbs.csv in that range.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

public class Program
{
    public class TipoCambio
    {
        public string fecha;
        public string moneda;
        public decimal compra;
        public decimal venta;
    }

    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                Answer(context, 200, Handle(context.Request));
            }
            catch (Exception ex)
            {
                Answer(context, 500, Encoding.UTF8.GetBytes(ex.Message));
            }
        }
    }

    static byte[] Handle(HttpListenerRequest request)
    {
        switch (request.Url.AbsolutePath)
        {
            case "/sbs/tipocambio":
                return Json(TiposCambio(request.QueryString["inicio"], request.QueryString["fin"]));
            default:
                throw new FileNotFoundException(request.Url.AbsolutePath);
        }
    }

    static List<TipoCambio> TiposCambio(string inicio, string fin)
    {
        return File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sbs.csv"))
            .Select(line => line.Split(','))
            .Where(f => string.CompareOrdinal(f[0], inicio) >= 0 && string.CompareOrdinal(f[0], fin) <= 0)
            .Select(f => new TipoCambio { fecha = f[0], moneda = f[1], compra = decimal.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture), venta = decimal.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture) })
            .ToList();
    }

    static byte[] Json<T>(T value)
    {
        MemoryStream stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        return stream.ToArray();
    }

    static void Answer(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
