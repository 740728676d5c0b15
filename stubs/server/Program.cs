// Stand-in for the outside servers that services.mvc.api calls and that can't be had here.
// SBS exchange rates: GET /sbs/tipocambio?inicio=yyyy-MM-dd&fin=yyyy-MM-dd answers the rates of sbs.csv in that range.
// SUNAT billService: POST /sunat/billService (SOAP sendBill, sendSummary, getStatus): checks that the signature
// verifies and that the XML's ID fits its file name, and answers a CDR (ResponseCode 0 or the error's code).
// SUNAT validity query: GET /sunat/validarcomprobante?numRuc&codComp&numeroSerie&numero, from what it received.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

public class Program
{
    static readonly Dictionary<string, string> estados = new Dictionary<string, string>();
    static readonly Dictionary<string, string[]> tickets = new Dictionary<string, string[]>();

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
                return Encoding.UTF8.GetBytes("[" + string.Join(",", File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sbs.csv")).Select(line => line.Split(','))
                    .Where(f => string.CompareOrdinal(f[0], request.QueryString["inicio"]) >= 0 && string.CompareOrdinal(f[0], request.QueryString["fin"]) <= 0)
                    .Select(f => $"{{\"fecha\":\"{f[0]}\",\"moneda\":\"{f[1]}\",\"compra\":{f[2]},\"venta\":{f[3]}}}")) + "]");
            case "/sunat/billService":
                return Encoding.UTF8.GetBytes(BillService(XDocument.Load(request.InputStream)));
            case "/sunat/validarcomprobante":
                string estado;
                estados.TryGetValue(Clave(request.QueryString["numRuc"], request.QueryString["codComp"], request.QueryString["numeroSerie"], request.QueryString["numero"]), out estado);
                estado = estado ?? "0";
                return Encoding.UTF8.GetBytes($"{{\"success\":true,\"data\":{{\"codCp\":\"{estado}\",\"estCp\":\"{new[] { "NO EXISTE", "ACEPTADO", "ANULADO" }[int.Parse(estado)]}\"}}}}");
            default:
                throw new FileNotFoundException(request.Url.AbsolutePath);
        }
    }

    static string Clave(string ruc, string tipo, string serie, string numero)
    {
        return $"{ruc}-{tipo}-{serie}-{int.Parse(numero)}";
    }

    static string Valor(XContainer xml, string nombre)
    {
        return xml.Descendants().First(e => e.Name.LocalName == nombre).Value;
    }

    static string BillService(XDocument soap)
    {
        XElement operacion = soap.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string respuesta;
        if (operacion.Name.LocalName == "getStatus")
        {
            string[] cdr = tickets[Valor(operacion, "ticket")];
            respuesta = $"<status><statusCode>{cdr[0]}</statusCode><content>{cdr[1]}</content></status>";
        }
        else
        {
            string archivo = Path.GetFileNameWithoutExtension(Valor(operacion, "fileName"));
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            using (ZipArchive zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(Valor(operacion, "contentFile")))))
            {
                xml.Load(zip.Entries[0].Open());
            }
            string[] partes = archivo.Split('-');
            string id = xml.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "ID").InnerText;
            SignedXml firma = new SignedXml(xml);
            XmlNodeList signature = xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            string[] cdr =
                signature.Count == 0 || !Verifica(firma, (XmlElement)signature[0]) ? new[] { "2335", "El documento electrónico ingresado ha sido alterado" }
                : id != string.Join("-", partes.Skip(partes[1] == "RA" || partes[1] == "RC" ? 1 : 2)) ? new[] { "1049", "ID - Serie y número del archivo no coincide con el consignado en el contenido del XML" }
                : partes[1] == "01" && !id.StartsWith("F") || partes[1] == "03" && !id.StartsWith("B") ? new[] { "1001", "ID - El dato SERIE-CORRELATIVO no cumple con el formato de acuerdo al tipo de comprobante" }
                : new[] { "0", $"El comprobante {id} ha sido aceptado" };
            string contenido = Cdr(archivo, id, cdr);
            if (operacion.Name.LocalName == "sendBill")
            {
                if (cdr[0] == "0") estados[Clave(partes[0], partes[1], partes[2], partes[3])] = "1";
                respuesta = $"<applicationResponse>{contenido}</applicationResponse>";
            }
            else
            {
                XDocument resumen = XDocument.Load(new XmlNodeReader(xml));
                foreach (XElement linea in resumen.Descendants().Where(e => e.Name.LocalName.EndsWith("DocumentsLine")))
                {
                    string[] documento = partes[1] == "RA" ? new[] { Valor(linea, "DocumentSerialID"), Valor(linea, "DocumentNumberID") } : Valor(linea, "ID").Split('-');
                    if (cdr[0] == "0") estados[Clave(partes[0], Valor(linea, "DocumentTypeCode"), documento[0], documento[1])] = "2";
                }
                string ticket = Guid.NewGuid().ToString("N");
                tickets[ticket] = new[] { cdr[0] == "0" ? "0" : "99", contenido };
                respuesta = $"<ticket>{ticket}</ticket>";
            }
        }
        return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + $"<br:{operacion.Name.LocalName}Response xmlns:br=\"http://service.sunat.gob.pe\">{respuesta}</br:{operacion.Name.LocalName}Response></soap:Body></soap:Envelope>";
    }

    static bool Verifica(SignedXml firma, XmlElement signature)
    {
        firma.LoadXml(signature);
        return firma.CheckSignature();
    }

    static string Cdr(string archivo, string id, string[] respuesta)
    {
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        XDocument cdr = new XDocument(new XElement((XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" + "ApplicationResponse",
            new XAttribute(XNamespace.Xmlns + "cac", cac), new XAttribute(XNamespace.Xmlns + "cbc", cbc),
            new XElement(cbc + "UBLVersionID", "2.0"),
            new XElement(cbc + "ID", DateTime.Now.Ticks),
            new XElement(cbc + "IssueDate", DateTime.Today.ToString("yyyy-MM-dd")),
            new XElement(cac + "DocumentResponse",
                new XElement(cac + "Response", new XElement(cbc + "ReferenceID", id), new XElement(cbc + "ResponseCode", respuesta[0]), new XElement(cbc + "Description", respuesta[1])),
                new XElement(cac + "DocumentReference", new XElement(cbc + "ID", id)))));
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (Stream entry = archive.CreateEntry($"R-{archivo}.xml").Open())
        {
            cdr.Save(entry);
        }
        return Convert.ToBase64String(zip.ToArray());
    }

    static void Answer(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
