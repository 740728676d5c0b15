/*
 * Web API endpoints that generate, submit, check and deliver electronic invoice documents for an
 * issuer and document id pair. Each action builds an Invoice, VoidedDocuments or SummaryDocument
 * for that pair, calls its steps in a fixed order, then saves the outcome with
 * ActualizarComprobante or ActualizarPaths before returning URLs, state and error text.
 * ValidarComprobanteSunat works differently: a ClientRequest script reads the document fields,
 * ValidateInvoice checks them, and a second ClientRequest writes the result back. The download
 * actions fetch stored files through ServiceFiles and build ZIP archives in memory. Every action
 * answers both GET and POST under both the v1/ and api/ prefixes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using domain.client.Helper;
using domain.files;
using global.helper.Api;
using usecase.efacturacion.v1;
using usecase.sunat.services.Helper;

namespace services.mvc.api.Controllers
{
  [CompressApi]
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  public class EFacturacionController : ApiController
  {

    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/ValidarComprobanteSunat/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/ValidarComprobanteSunat/{emisor}/{comprobante}")]
    public IHttpActionResult ValidarComprobanteSunat(string emisor, string comprobante)
    {
      // The first request runs a named script on the SRVSQL_FTE connection, passing the raw emisor
      // and comprobante route strings as its parameters.
      ClientRequest request = new ClientRequest()
      {
        connectTo = "SRVSQL_FTE",
        petitions = new List<ClientRequest.Petition>()
            {
          new ClientRequest.Petition()
          {
            items = new List<ClientRequest.Petition.ItemPetition>()
                {
              new ClientRequest.Petition.ItemPetition()
              {
                name = "script",
                value = "q_gbl_obtener_comprobantes_para_validar_estado_sunat_por_id"
              },
              new ClientRequest.Petition.ItemPetition()
              {
                name = "emisor",
                value = emisor
              },
              new ClientRequest.Petition.ItemPetition()
              {
                name = "comprobante",
                value = comprobante
              },
            }
          }
        }
      };

      var response = request.Execute();
      // The rest runs only when the script returns exactly one row. With zero or several rows
      // nothing is written back, and the caller still gets 200 Ok.
      if (response[0].rowsCount == 1)
      {
        // Both ids are converted to int here because they are used again in the write-back
        // condition. The other columns are passed on as strings.
        int id_emisor = Convert.ToInt32(response[0].rows[0]["ID_EMISOR"]);
        int id_comprobante = Convert.ToInt32(response[0].rows[0]["ID_COMPROBANTE"]);
        string ruc = response[0].rows[0]["RUC"].ToString();
        string ruc_cliente = response[0].rows[0]["RUC_CLIENTE"].ToString();
        string tipo = response[0].rows[0]["TIPO"].ToString();
        string serie = response[0].rows[0]["SERIE"].ToString();
        string numero = response[0].rows[0]["NUMERO"].ToString();
        string fecha = response[0].rows[0]["FECHA"].ToString();
        string monto = response[0].rows[0]["MONTO"].ToString();
        Dictionary<string, object> data = ValidateInvoice.ValidarComprobante(ruc, ruc_cliente, tipo, serie, numero, fecha, monto);
        string code = data["dataCodCp"].ToString();
        // The codes "99" and "0" are stored as null rather than as text. For example, a dataCodCp
        // of "1" is saved as "1", but "99" clears COD_ESTADO_REVISADO.
        if (data["dataCodCp"].ToString().Equals("99") || data["dataCodCp"].ToString().Equals("0"))
        {
          code = null;
        }
        string message = data["dataEstCp"].ToString();
        // The second request reuses the request variable. It targets the COMPROBANTE row that
        // matches both ids, using the ids taken from the first result rather than the route
        // strings.
        request = new ClientRequest()
        {
          connectTo = "SRVSQL_FTE",
          petitions = new List<ClientRequest.Petition>()
              {
            new ClientRequest.Petition()
            {
              type = 2,
              table = "COMPROBANTE",
              condition = $"ID_EMISOR={ id_emisor } and ID_COMPROBANTE={ id_comprobante }",
              items = new List<ClientRequest.Petition.ItemPetition>()
                  {
                new ClientRequest.Petition.ItemPetition()
                {
                  name = "ID_EMISOR",
                  value = id_emisor
                },
                new ClientRequest.Petition.ItemPetition()
                {
                  name = "ID_COMPROBANTE",
                  value = id_comprobante
                },
                new ClientRequest.Petition.ItemPetition()
                {
                  name = "COD_ESTADO_REVISADO",
                  value = code
                },
                new ClientRequest.Petition.ItemPetition()
                {
                  name = "MENSAJE_ESTADO_REVISADO",
                  value = message
                }
              }
            }
          }
        };
        request.Execute();
      }
      // The response has no body, so a caller cannot tell whether a status was written.
      return Ok();
    }

    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/ProcesarComprobante/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/ProcesarComprobante/{emisor}/{comprobante}")]
    public IHttpActionResult ProcesarComprobante(int emisor, int comprobante)
    {
      // The steps must run in this order: XML first, then CDR, and only after both is Estado read
      // to choose the path.
      Invoice efact = new Invoice(comprobante, emisor);
      string urlXml = efact.GenerarXML();
      string urlPdf = "";
      string urlCdr = efact.GenerarCDR();
      string urlEmail = "";
      // When Estado is 3, the PDF is generated before ActualizarComprobante, so the saved record
      // includes it. The email is sent only after the record is saved. An empty recipient string
      // is passed, unlike EnviarComprobante, which passes the request body.
      if (efact.Estado == 3)
      {
        urlPdf = efact.GenerarPDF();
        efact.ActualizarComprobante();
        urlEmail = efact.EnviarEmail("");
      }
      else {
        // In any other state the record is still saved, so the XML and CDR results persist even
        // when no PDF or email is produced.
        efact.ActualizarComprobante();
      }
      // URLs for steps that did not run come back as empty strings, never null.
      return Ok(new { url_xml = urlXml, url_pdf = urlPdf, url_cdr = urlCdr, url_email = urlEmail, estado = efact.Estado });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/XmlComprobante/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/XmlComprobante/{emisor}/{comprobante}")]
    public IHttpActionResult XmlComprobante(int emisor, int comprobante)
    {
      // Generates only the XML and saves it. UltimoError is returned so the caller can see why a
      // generation failed.
      Invoice efact = new Invoice(comprobante, emisor);
      string urlXml = efact.GenerarXML();
      efact.ActualizarComprobante();
      return Ok(new { url_xml = urlXml, estado = efact.Estado, ultimo_error = efact.UltimoError });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/ProcesarPDF/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/ProcesarPDF/{emisor}/{comprobante}")]
    public HttpResponseMessage ProcesarPDF(int emisor, int comprobante)
    {
      Invoice efact = new Invoice(comprobante, emisor);
      // ActualizarPaths is called instead of ActualizarComprobante, so this action saves the new
      // file location without the full record update.
      string urlPdf = efact.GenerarPDF();
      efact.ActualizarPaths();
      var result = Request.CreateResponse(HttpStatusCode.OK);
      // The PDF bytes are read back from the file store through the path GenerarPDF returned, not
      // from memory, and are returned inline as application/pdf.
      result.Content = new ByteArrayContent(ServiceFiles.Download(urlPdf, "SRVSQL_FILE", "W_ARCHIVO").content);
      result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
      return result;
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/EnviarComprobante/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/EnviarComprobante/{emisor}/{comprobante}")]
    public IHttpActionResult EnviarComprobante(int emisor, int comprobante)
    {
      HttpContent body = Request.Content;
      // The raw request body is read synchronously with .Result and passed to EnviarEmail
      // unchanged as the recipient text.
      string emails = body.ReadAsStringAsync().Result;
      Invoice efact = new Invoice(comprobante, emisor);
      string url = "";
      // An email is sent only in state 3. Otherwise url_email is empty and the current state is
      // returned so the caller can tell why.
      if (efact.Estado == 3)
      {
        url = efact.EnviarEmail(emails);
      }
      return Ok(new { url_email = url, estado = efact.Estado });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/QRComprobanteImage/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/QRComprobanteImage/{emisor}/{comprobante}")]
    public HttpResponseMessage QRComprobanteImage(int emisor, int comprobante)
    {
      Invoice efact = new Invoice(comprobante, emisor);
      ResultQR qr = efact.GenerarQR();
      // The QR image is encoded as JPEG into a memory stream, and those bytes become the response
      // body.
      MemoryStream ms = new MemoryStream();
      qr.image.Save(ms, ImageFormat.Jpeg);
      var result = new HttpResponseMessage(HttpStatusCode.OK);
      result.Content = new ByteArrayContent(ms.ToArray());
      result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
      return result;
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/QRComprobanteImageLocal/{empresa}/{venta}")]
    [Route("api/EFacturacion/QRComprobanteImageLocal/{empresa}/{venta}")]
    public HttpResponseMessage QRComprobanteImageLocal(string empresa, string venta)
    {
      // Both ids are 0 because the QR here comes from the empresa and venta strings passed to
      // GenerarQRLocal, not from a loaded document.
      Invoice efact = new Invoice(0, 0);
      ResultQR qr = efact.GenerarQRLocal(empresa, venta);
      MemoryStream ms = new MemoryStream();
      qr.image.Save(ms, ImageFormat.Jpeg);
      var result = new HttpResponseMessage(HttpStatusCode.OK);
      result.Content = new ByteArrayContent(ms.ToArray());
      result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
      return result;
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/DataComprobante/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/DataComprobante/{emisor}/{comprobante}")]
    public IHttpActionResult DataComprobante(int emisor, int comprobante)
    {
      Invoice efact = new Invoice(comprobante, emisor);

      // Returns the header, detail lines and installments of the loaded document as one JSON
      // object with three properties.
      var result = new
      {
        Cabecera = efact.Comprobante,
        Detalle = efact.DetalleComprobante,
        Cuotas = efact.CuotasComprobante
      };
      return Ok(result);
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/DescargaComprobante/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/DescargaComprobante/{emisor}/{comprobante}")]
    public HttpResponseMessage DescargaComprobante(int emisor, int comprobante)
    {
      HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
      Invoice efact = new Invoice(comprobante, emisor);
      // A ZIP is produced only in states 3 and 8. Any other state returns 404 with no body.
      if (efact.Estado == 3 || efact.Estado == 8)
      {
        var o_pdfFile = ServiceFiles.Download(efact.GeneratePathArchivoPdf, "SRVSQL_FILE", "W_ARCHIVO");
        var o_xmlFile = ServiceFiles.Download(efact.GeneratePathArchivoXml, "SRVSQL_FILE", "W_ARCHIVO");
        var o_cdrFile = ServiceFiles.Download(efact.GeneratePathArchivoCDR, "SRVSQL_FILE", "W_ARCHIVO");
        using (var outStream = new MemoryStream())
        {
          // leaveOpen is true so outStream stays readable after the archive is disposed. Disposing
          // the archive writes the ZIP directory, so ToArray must run after this block closes.
          using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
          {
            var fileInArchivePdf = archive.CreateEntry(o_pdfFile.nameFile, CompressionLevel.Optimal);
            using (var entryStream = fileInArchivePdf.Open())
              o_pdfFile.GetStream().CopyTo(entryStream);
            var fileInArchiveXml = archive.CreateEntry(o_xmlFile.nameFile, CompressionLevel.Optimal);
            using (var entryStream = fileInArchiveXml.Open())
              o_xmlFile.GetStream().CopyTo(entryStream);
            // The CDR is not added directly. It is wrapped in its own inner ZIP, which becomes an
            // entry of the outer archive.
            using (var outStreamXml = new MemoryStream())
            {
              // The inner archive must be disposed before its bytes are copied; otherwise the
              // nested ZIP would lack its directory.
              using (var archiveInside = new ZipArchive(outStreamXml, ZipArchiveMode.Create, true))
              {
                var fileInArchiveZip = archiveInside.CreateEntry(o_cdrFile.nameFile, CompressionLevel.Optimal);
                using (var entryStream = fileInArchiveZip.Open())
                  o_cdrFile.GetStream().CopyTo(entryStream);
              }
              // The nested entry takes the CDR file's base name with a .zip extension. For
              // example, a CDR named abc.xml becomes abc.zip.
              string fileXmlName = Path.GetFileNameWithoutExtension(o_cdrFile.nameFile) + ".zip";
              var fileInArchiveZipInside = archive.CreateEntry(fileXmlName, CompressionLevel.Optimal);
              using (var entryStream = fileInArchiveZipInside.Open())
              {
                // Rewinds to the start, since writing the inner archive left the stream position
                // at its end.
                outStreamXml.Position = 0;
                outStreamXml.CopyTo(entryStream);
              }
            }
          }
          outStream.Position = 0;
          byte[] streamBytes = outStream.ToArray();
          // The download is named after the PDF's base name, so doc1.pdf downloads as doc1.zip.
          string fileName = Path.GetFileNameWithoutExtension(o_pdfFile.nameFile) + ".zip";
          result.Content = new ByteArrayContent(streamBytes);
          result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
          result.Content.Headers.ContentDisposition.FileName = fileName;
          result.Content.Headers.ContentLength = streamBytes.Length;
        }
      }
      else
      {
        result = Request.CreateResponse(HttpStatusCode.NotFound);
      }
      return result;
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/DescargaPaquete/{emisor}/{comprobantes}")]
    [Route("api/EFacturacion/DescargaPaquete/{emisor}/{comprobantes}")]
    public HttpResponseMessage DescargaPaquete(int emisor, string comprobantes)
    {
      // The id list may mix four separators. For example, "10,11;12" gives three ids. An empty
      // piece, such as from a trailing comma, fails Convert.ToInt32 and turns the whole request
      // into 404.
      char[] separators = new char[] { ',', ';', '|', ':' };
      string[] arr = comprobantes.Split(separators);
      HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
      try
      {
        using (var outStream = new MemoryStream())
        {
          // All selected documents share one outer archive, and each adds a PDF entry, an XML
          // entry and a nested CDR ZIP, laid out as in DescargaComprobante.
          using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
          {
            foreach (var i in arr)
            {
              Invoice efact = new Invoice(Convert.ToInt32(i), emisor);
              int estado = efact.Estado;
              // Only state 3 is packaged here, unlike the single download, which also accepts 8.
              // Documents in other states are skipped silently, so the archive can be empty and
              // still return 200.
              if (estado == 3)
              {
                var o_pdfFile = ServiceFiles.Download(efact.GeneratePathArchivoPdf, "SRVSQL_FILE", "W_ARCHIVO");
                var o_xmlFile = ServiceFiles.Download(efact.GeneratePathArchivoXml, "SRVSQL_FILE", "W_ARCHIVO");
                var o_cdrFile = ServiceFiles.Download(efact.GeneratePathArchivoCDR, "SRVSQL_FILE", "W_ARCHIVO");
                var fileInArchivePdf = archive.CreateEntry(o_pdfFile.nameFile, CompressionLevel.Optimal);
                using (var entryStream = fileInArchivePdf.Open())
                  o_pdfFile.GetStream().CopyTo(entryStream);
                var fileInArchiveXml = archive.CreateEntry(o_xmlFile.nameFile, CompressionLevel.Optimal);
                using (var entryStream = fileInArchiveXml.Open())
                  o_xmlFile.GetStream().CopyTo(entryStream);
                using (var outStreamXml = new MemoryStream())
                {
                  using (var archiveInside = new ZipArchive(outStreamXml, ZipArchiveMode.Create, true))
                  {
                    var fileInArchiveZip = archiveInside.CreateEntry(o_cdrFile.nameFile, CompressionLevel.Optimal);
                    using (var entryStream = fileInArchiveZip.Open())
                      o_cdrFile.GetStream().CopyTo(entryStream);
                  }
                  string fileXmlName = Path.GetFileNameWithoutExtension(o_cdrFile.nameFile) + ".zip";
                  var fileInArchiveZipInside = archive.CreateEntry(fileXmlName, CompressionLevel.Optimal);
                  using (var entryStream = fileInArchiveZipInside.Open())
                  {
                    outStreamXml.Position = 0;
                    outStreamXml.CopyTo(entryStream);
                  }
                }
              }
            }
          }
          outStream.Position = 0;
          byte[] streamBytes = outStream.ToArray();
          // The name uses server local time in day-month-year-hour-minute-second order, to the
          // second.
          string fileName = "paquete-" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".zip";
          result.Content = new ByteArrayContent(streamBytes);
          result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
          result.Content.Headers.ContentDisposition.FileName = fileName;
          result.Content.Headers.ContentLength = streamBytes.Length;
        }
      }
      catch (Exception)
      {
        result = Request.CreateResponse(HttpStatusCode.NotFound);
      }
      return result;
    }

    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/ProcesarComunicadoBaja/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/ProcesarComunicadoBaja/{emisor}/{comprobante}")]
    public IHttpActionResult ProcesarComunicadoBaja(int emisor, int comprobante)
    {
      // Builds the XML, then obtains a ticket. The ticket is checked for a CDR only when Estado is
      // 3 after those steps. The record is saved in every case.
      VoidedDocuments efact = new VoidedDocuments(comprobante, emisor);
      string urlXml = efact.GenerarXML();
      string urlTicket = efact.GenerarTicket();
      string urlCdr = "";
      if (efact.Estado == 3)
      {
        urlCdr = efact.CheckTicket();
      }
      efact.ActualizarComprobante();
      return Ok(new { url_xml = urlXml, url_ticket = urlTicket, url_cdr = urlCdr, ultimo_error = efact.UltimoError });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/RevisarComunicadoBaja/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/RevisarComunicadoBaja/{emisor}/{comprobante}")]
    public IHttpActionResult RevisarComunicadoBaja(int emisor, int comprobante)
    {
      // Runs only the ticket check, without regenerating the XML or ticket, then saves whatever
      // state and error result.
      VoidedDocuments efact = new VoidedDocuments(comprobante, emisor);
      string urlCdr = efact.CheckTicket();
      efact.ActualizarComprobante();
      return Ok(new { url_cdr = urlCdr, ultimo_error = efact.UltimoError });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/ProcesarResumenBaja/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/ProcesarResumenBaja/{emisor}/{comprobante}")]
    public IHttpActionResult ProcesarResumenBaja(int emisor, int comprobante)
    {
      // Follows the same order as ProcesarComunicadoBaja, using SummaryDocument: XML, ticket, a
      // ticket check only in state 3, then an unconditional save.
      SummaryDocument efact = new SummaryDocument(comprobante, emisor);
      string urlXml = efact.GenerarXML();
      string urlTicket = efact.GenerarTicket();
      string urlCdr = "";
      if (efact.Estado == 3)
      {
        urlCdr = efact.CheckTicket();
      }
      efact.ActualizarComprobante();
      return Ok(new { url_xml = urlXml, url_ticket = urlTicket, url_cdr = urlCdr, ultimo_error = efact.UltimoError });
    }
    [HttpGet]
    [HttpPost]
    [Route("v1/EFacturacion/RevisarResumenBaja/{emisor}/{comprobante}")]
    [Route("api/EFacturacion/RevisarResumenBaja/{emisor}/{comprobante}")]
    public IHttpActionResult RevisarResumenBaja(int emisor, int comprobante)
    {
      // Only checks the ticket and saves, so it depends on a ticket produced earlier by
      // ProcesarResumenBaja.
      SummaryDocument efact = new SummaryDocument(comprobante, emisor);
      string urlCdr = efact.CheckTicket();
      efact.ActualizarComprobante();
      return Ok(new { url_cdr = urlCdr, ultimo_error = efact.UltimoError });
    }
  }

}
