using System.IO.Compression;
using System.Net;
using System.Text.Json;
using static tests.Api;

namespace tests
{
    public class EFacturacionTests(EFacturacionTests.Emision e) : IClassFixture<EFacturacionTests.Emision>
    {
        public class Emision
        {
            /// <summary>
            /// A random emisor and RUC keep each run's rows and files separate.
            /// </summary>
            public readonly int Emisor = Random.Shared.Next(1000, 1000000);
            public readonly string Ruc = Digito("20" + Random.Shared.Next(10000000, 99999999));

            /// <summary>
            /// Appends the RUC check digit. The sum of digits times the weights 5,4,3,2,7,6,5,4,3,2
            /// gives d = (11 - sum % 11) % 10. For "2010000000", sum = 2·5 + 1·3 = 13, 13 % 11 = 2,
            /// so d = 9.
            /// </summary>
            static string Digito(string ruc) => ruc + (11 - ruc.Select((c, i) => (c - '0') * ("5432765432"[i] - '0')).Sum() % 11) % 10;
            public readonly JsonElement[] Procesado;

            public Emision()
            {
                string dir = Directory.CreateTempSubdirectory().FullName;
                // Self-signed certificate for the RUC, valid for 30 days.
                Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", $"{dir}/k.pem", "-out", $"{dir}/c.pem", "-days", "30", "-subj", $"/CN={Ruc}");
                // The PKCS#12 password must equal CLAVE_CERTIFICADO below.
                Run("openssl", "pkcs12", "-export", "-legacy", "-in", $"{dir}/c.pem", "-inkey", $"{dir}/k.pem", "-out", $"{dir}/c.pfx", "-passout", "pass:clave");
                string certificado = PostJson("api/Service/UploadBase64", new { Filename = "c.pfx", Base64 = Convert.ToBase64String(File.ReadAllBytes($"{dir}/c.pfx")) }).Json().GetProperty("token").GetString();

                List<object> filas = new List<object> { Fila("EMISOR", ("RUC", Ruc), ("RAZON_SOCIAL", "EMPRESA DEMO SAC"), ("USUARIO_SOL", "MODDATOS"), ("CLAVE_SOL", "sol"), ("TOKEN_CERTIFICADO", certificado), ("CLAVE_CERTIFICADO", "clave")) };
                // Ids 1 and 2 are sent and accepted. Id 3 is a factura with a B series, which is
                // rejected. Ids 4 and 5 are later voided, and 6 is only signed.
                foreach ((int id, string tipo, string serie) in new[] { (1, "01", "F001"), (2, "03", "B001"), (3, "01", "B002"), (4, "01", "F001"), (5, "03", "B001"), (6, "01", "F001") })
                {
                    // Facturas take client document type 6 with an eleven-digit RUC, and boletas
                    // type 1 with eight digits. Totals are two lines of 100 plus 18 IGV each: 200
                    // + 36 = 236.
                    filas.Add(Fila("COMPROBANTE", ("ID_COMPROBANTE", id), ("TIPO", tipo), ("SERIE", serie), ("NUMERO", id), ("FECHA", "2026-12-10"), ("TIPO_DOC_CLIENTE", tipo == "01" ? "6" : "1"),
                        ("RUC_CLIENTE", tipo == "01" ? "20200000002" : "44444444"), ("NOMBRE_CLIENTE", "CLIENTE SA"), ("EMAIL_CLIENTE", "cliente@demo.pe"), ("IGV", 36), ("MONTO", 236)));
                    foreach (int item in new[] { 1, 2 })
                    {
                        // 118 / item is integer division, giving 118 and 59. Times the quantity,
                        // both lines come to 118.
                        filas.Add(Fila("COMPROBANTE_DETALLE", ("ID_COMPROBANTE", id), ("ITEM", item), ("DESCRIPCION", $"Servicio {item}"), ("CANTIDAD", item), ("PRECIO_UNITARIO", 118 / item), ("VALOR_VENTA", 100), ("IGV", 18)));
                        // Only facturas get instalments: two of 118 each, totalling 236, due
                        // 2027-01-10 and 2027-02-10.
                        if (tipo == "01") filas.Add(Fila("COMPROBANTE_CUOTA", ("ID_COMPROBANTE", id), ("CUOTA", item), ("MONTO", 118), ("FECHA_VENCIMIENTO", $"2027-0{item}-10")));
                    }
                }
                Assert.Equal(HttpStatusCode.OK, PostJson("api/Service", new { connectTo = "SRVSQL_FTE", petitions = filas }).StatusCode);
                // Holds the processing answer for ids 1 to 6, in order.
                Procesado = new[] { 1, 2, 3, 4, 5, 6 }.Select(id => Get($"api/EFacturacion/ProcesarComprobante/{Emisor}/{id}").Json()).ToArray();
            }

            object Fila(string table, params (string name, object value)[] columnas)
            {
                // Every row gets ID_EMISOR first.
                return new { type = 1, table, items = columnas.Prepend(("ID_EMISOR", Emisor)).Select(c => Item(c.name, c.value)) };
            }
        }

        string Fila(int id, string columnas)
        {
            return Sql($"SELECT {columnas} FROM COMPROBANTE WHERE ID_EMISOR = {e.Emisor} AND ID_COMPROBANTE = {id}");
        }

        string Qr(string url)
        {
            string jpg = Path.GetTempFileName();
            File.WriteAllBytes(jpg, Get(url).Bytes());
            // --raw prints only the decoded payload.
            return Run("zbarimg", "--raw", "-q", jpg);
        }

        [Fact]
        public void ProcesarComprobante_sends_accepted_ones_with_pdf_and_mail_and_records_rejections()
        {
            // Accepted ones end in estado 3 and the rejected id 3 in estado 4.
            Assert.Equal(new[] { 3, 3, 4 }, e.Procesado.Take(3).Select(r => r.GetProperty("estado").GetInt32()));
            Assert.Equal($"R-{e.Ruc}-03-B001-2.xml", e.Procesado[1].GetProperty("url_cdr").GetString());
            Assert.Equal("cliente@demo.pe", e.Procesado[0].GetProperty("url_email").GetString());
            // Single requires exactly one message with this PDF and recipient.
            string mail = Directory.GetFiles("../../../../src/App_Data/mail").Select(File.ReadAllText).Single(m => m.Contains($"{e.Ruc}-01-F001-1.pdf") && m.Contains("To: cliente@demo.pe"));
            Assert.Contains($"filename={e.Ruc}-01-F001-1.xml", mail);

            Assert.Equal("", e.Procesado[2].GetProperty("url_pdf").GetString() + e.Procesado[2].GetProperty("url_email").GetString());
            Assert.StartsWith("4|1001 - ID - El dato SERIE-CORRELATIVO", Fila(3, "ESTADO, ULTIMO_ERROR"));
            // A rejected comprobante is not mailed, even on request.
            Assert.Equal("", Post($"api/EFacturacion/EnviarComprobante/{e.Emisor}/3", "otro@demo.pe").Json().GetProperty("url_email").GetString());
        }

        [Fact]
        public void Xml_pdf_mail_and_data_of_a_comprobante()
        {
            JsonElement xml = Get($"api/EFacturacion/XmlComprobante/{e.Emisor}/6").Json();
            Assert.Equal(2, xml.GetProperty("estado").GetInt32());
            string signed = System.Text.Encoding.UTF8.GetString(Get($"api/Service/DownloadFile/{xml.GetProperty("url_xml").GetString()}").Bytes());
            Assert.Contains("<cbc:ID>F001-6</cbc:ID>", signed);
            Assert.Contains("SignatureValue", signed);

            HttpResponseMessage pdf = Get($"api/EFacturacion/ProcesarPDF/{e.Emisor}/1");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            Assert.Contains("(2  Servicio 2  2.000  59.00  100.00)", PdfText(pdf.Bytes()));

            // Recipients split by "; " come back comma-joined without spaces.
            Assert.Equal("a@demo.pe,b@demo.pe", Post($"api/EFacturacion/EnviarComprobante/{e.Emisor}/1", "a@demo.pe; b@demo.pe").Json().GetProperty("url_email").GetString());

            JsonElement data = Get($"api/EFacturacion/DataComprobante/{e.Emisor}/1").Json();
            Assert.Equal("F001", data.GetProperty("Cabecera").GetProperty("serie").GetString());
            Assert.Equal(2, data.GetProperty("Detalle").GetArrayLength());
            Assert.Equal(2, data.GetProperty("Cuotas").GetArrayLength());
        }

        [Fact]
        public void QR_images_hold_the_sunat_text()
        {
            // The payload is RUC|type|series|number|IGV|total|date|client document type|client
            // document|, with a trailing separator.
            Assert.Equal($"{e.Ruc}|01|F001|1|36.00|236.00|2026-12-10|6|20200000002|", Qr($"api/EFacturacion/QRComprobanteImage/{e.Emisor}/1"));
            // ON CONFLICT DO NOTHING keeps a repeated insert from failing the test.
            Sql($"INSERT INTO VENTA VALUES ('{e.Emisor}', 'V1', '{e.Ruc}', '03', 'B010', 77, '2026-11-30', '1', '44444444', 1.53, 10) ON CONFLICT DO NOTHING");
            Assert.Equal($"{e.Ruc}|03|B010|77|1.53|10.00|2026-11-30|1|44444444|", Qr($"api/EFacturacion/QRComprobanteImageLocal/{e.Emisor}/V1"));
        }

        [Fact]
        public void Downloads_pack_the_files_of_accepted_comprobantes_only()
        {
            ZipArchive zip = new ZipArchive(new MemoryStream(Get($"api/EFacturacion/DescargaComprobante/{e.Emisor}/1").Bytes()));
            Assert.Equal(new[] { $"{e.Ruc}-01-F001-1.pdf", $"{e.Ruc}-01-F001-1.xml", $"R-{e.Ruc}-01-F001-1.zip" }, zip.Entries.Select(z => z.Name));
            // Comprobante 3 was rejected, so there is nothing to pack.
            Assert.Equal(HttpStatusCode.NotFound, Get($"api/EFacturacion/DescargaComprobante/{e.Emisor}/3").StatusCode);

            // Ids are listed after the emisor. Six entries are the three files of each of 1 and 2,
            // with nothing for the rejected 3.
            zip = new ZipArchive(new MemoryStream(Get($"api/EFacturacion/DescargaPaquete/{e.Emisor}/1;2|3").Bytes()));
            Assert.Equal(6, zip.Entries.Count);
        }

        [Fact]
        public void ValidarComprobanteSunat_stores_what_sunat_answers()
        {
            Get($"api/EFacturacion/ValidarComprobanteSunat/{e.Emisor}/1");
            Get($"api/EFacturacion/ValidarComprobanteSunat/{e.Emisor}/3");
            Assert.Equal("1|ACEPTADO", Fila(1, "COD_ESTADO_REVISADO, MENSAJE_ESTADO_REVISADO"));
            // SUNAT does not know the rejected one, so the code stays empty.
            Assert.Equal("|NO EXISTE", Fila(3, "COD_ESTADO_REVISADO, MENSAJE_ESTADO_REVISADO"));
        }

        [Fact]
        public void Bajas_void_the_factura_and_the_boleta()
        {
            JsonElement baja = Get($"api/EFacturacion/ProcesarComunicadoBaja/{e.Emisor}/4").Json();
            Assert.StartsWith($"{e.Ruc}-RA-", baja.GetProperty("url_xml").GetString());
            Assert.NotEqual("", Get($"api/EFacturacion/RevisarComunicadoBaja/{e.Emisor}/4").Json().GetProperty("url_cdr").GetString());
            Assert.StartsWith($"{e.Ruc}-RC-", Get($"api/EFacturacion/ProcesarResumenBaja/{e.Emisor}/5").Json().GetProperty("url_xml").GetString());
            Assert.NotEqual("", Get($"api/EFacturacion/RevisarResumenBaja/{e.Emisor}/5").Json().GetProperty("url_cdr").GetString());
            foreach (int id in new[] { 4, 5 })
            {
                Get($"api/EFacturacion/ValidarComprobanteSunat/{e.Emisor}/{id}");
                // Both voided ones reach estado 8 and keep a ticket as long as the baja's ticket.
                Assert.Equal($"8|{baja.GetProperty("url_ticket").GetString().Length}|2|ANULADO", Fila(id, "ESTADO, LENGTH(TICKET_BAJA), COD_ESTADO_REVISADO, MENSAJE_ESTADO_REVISADO"));
            }
        }
    }
}
