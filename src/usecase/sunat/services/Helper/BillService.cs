/*
 * Talks to the SUNAT bill service over SOAP. SendBill and SendSummary zip the signed XML and send
 * it as base64. SendBill returns the unzipped answer document, and SendSummary returns a ticket
 * that GetStatus later posts to get its zipped answer. Call wraps each body in an envelope with
 * the emitter's credentials and turns a SOAP Fault into an exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace usecase.sunat.services.Helper
{
    internal class BillService
    {
        internal static byte[] SendBill(Dictionary<string, object> emisor, string nombre, byte[] xml)
        {
            return Unzip(Convert.FromBase64String(Valor(Call(emisor, "sendBill", Archivo(nombre, xml)), "applicationResponse")));
        }

        internal static string SendSummary(Dictionary<string, object> emisor, string nombre, byte[] xml)
        {
            return Valor(Call(emisor, "sendSummary", Archivo(nombre, xml)), "ticket");
        }

        internal static byte[] GetStatus(Dictionary<string, object> emisor, string ticket)
        {
            return Unzip(Convert.FromBase64String(Valor(Call(emisor, "getStatus", $"<ticket>{SecurityElement.Escape(ticket)}</ticket>"), "content")));
        }

        internal static string Valor(XContainer xml, string nombre)
        {
            // Matches by local name only, ignoring namespaces, and takes the first match in
            // document order; a missing element throws InvalidOperationException.
            return xml.Descendants().First(e => e.Name.LocalName == nombre).Value;
        }

        private static string Archivo(string nombre, byte[] xml)
        {
            // The stream is left open and the archive is disposed before ToArray, because the
            // zip's central directory is written only on dispose.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (Stream entry = archive.CreateEntry(nombre + ".xml").Open())
            {
                entry.Write(xml, 0, xml.Length);
            }
            // Example: nombre X is sent as fileName X.zip, holding one entry named X.xml.
            return $"<fileName>{nombre}.zip</fileName><contentFile>{Convert.ToBase64String(zip.ToArray())}</contentFile>";
        }

        private static byte[] Unzip(byte[] zip)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            using (MemoryStream content = new MemoryStream())
            {
                archive.Entries[0].Open().CopyTo(content);
                return content.ToArray();
            }
        }

        private static XDocument Call(Dictionary<string, object> emisor, string operacion, string cuerpo)
        {
            // The username is the RUC followed by USUARIO_SOL. Cuerpo goes in as raw XML, which is
            // why GetStatus escapes the ticket and Archivo sends base64.
            string envelope = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ser=\"http://service.sunat.gob.pe\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">"
                + $"<soapenv:Header><wsse:Security><wsse:UsernameToken><wsse:Username>{SecurityElement.Escape($"{emisor["RUC"]}{emisor["USUARIO_SOL"]}")}</wsse:Username><wsse:Password>{SecurityElement.Escape(Convert.ToString(emisor["CLAVE_SOL"]))}</wsse:Password></wsse:UsernameToken></wsse:Security></soapenv:Header>"
                + $"<soapenv:Body><ser:{operacion}>{cuerpo}</ser:{operacion}></soapenv:Body></soapenv:Envelope>";
            using (HttpClient http = new HttpClient())
            {
                StringContent content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                content.Headers.Add("SOAPAction", "urn:" + operacion);
                // The HTTP status is not checked, so the body of an error answer is still parsed
                // and any Fault in it is found on the next line; both calls block on Result.
                XDocument answer = XDocument.Parse(http.PostAsync(ConfigurationManager.AppSettings["SunatBillServiceUrl"], content).Result.Content.ReadAsStringAsync().Result);
                if (answer.Descendants().Any(e => e.Name.LocalName == "Fault"))
                {
                    // The faultstring becomes the exception message, which Paso stores as
                    // UltimoError.
                    throw new Exception(Valor(answer, "faultstring"));
                }
                return answer;
            }
        }
    }
}
