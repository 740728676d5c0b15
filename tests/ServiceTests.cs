using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using static tests.Api;

namespace tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test in the class, and all queries filter on it.
        /// </summary>
        static readonly string Empresa = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// C_COLA is sent empty and filled by GetNextId, which numbers within each C_EMPRESA and
        /// C_IMPRESORA pair.
        /// </summary>
        static object Insert(string impresora)
        {
            return new
            {
                type = 1,
                table = "EMPRESA_IMPRESORA_COLA",
                items = new[] { Item("C_EMPRESA", Empresa), Item("C_IMPRESORA", impresora), new { name = "C_COLA", value = (object)"", action = new { name = "GetNextId", args = new[] { Item("columns", "C_EMPRESA, C_IMPRESORA") } } } }
            };
        }

        [Fact]
        public void Get_answers_the_error_wrapper_and_gzip_when_accepted()
        {
            Assert.Equal("error", Get("api/Service").Json().GetProperty("data").GetString());

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "v1/Service");
            // HttpClient does not decompress by default, so the body is read through GZipStream
            // below.
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            HttpResponseMessage response = Http.SendAsync(request).Result;
            Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
            Assert.Equal("{\"data\":\"error\"}", new StreamReader(new GZipStream(response.Content.ReadAsStream(), CompressionMode.Decompress)).ReadToEnd());
        }

        [Fact]
        public void Post_runs_each_petition_numbering_per_group_and_updating_where_the_condition_holds()
        {
            int integracion = BalanceTests.Integrar("[]", "SVC");
            HttpResponseMessage response = PostJson("api/Service", new
            {
                petitions = new object[]
                {
                    new { type = 0, items = new[] { Item("script", "q_balance_obtener_integracion_por_id"), Item("id", integracion.ToString()) } },
                    Insert("A"), Insert("A"), Insert("B"),
                    new { type = 2, table = "EMPRESA_IMPRESORA_COLA", condition = $"C_EMPRESA = '{Empresa}' AND C_IMPRESORA = 'A'", items = new[] { Item("IND_ESTADO", "X") } }
                }
            });
            JsonElement result = response.Json();
            // One result per petition, in order.
            Assert.Equal(5, result.GetArrayLength());
            Assert.Equal("SVC", result[0].GetProperty("rows")[0].GetProperty("id_ref").GetString());
            // items[2] is C_COLA: printer A gets 1 and then 2, and B starts again at 1.
            Assert.Equal(new[] { 1, 2, 1 }, new[] { 1, 2, 3 }.Select(i => result[i].GetProperty("items")[2].GetProperty("value").GetInt32()));
            // Both A rows match the condition, and B keeps an empty IND_ESTADO.
            Assert.Equal(2, result[4].GetProperty("rowsCount").GetInt32());
            Assert.Equal("A|1|X\nA|2|X\nB|1|", Sql($"SELECT C_IMPRESORA, C_COLA, IND_ESTADO FROM EMPRESA_IMPRESORA_COLA WHERE C_EMPRESA = '{Empresa}' ORDER BY 1, 2"));
        }

        [Fact]
        public void Post_of_a_body_that_is_not_json_or_a_script_or_table_that_does_not_exist_answers_an_error_result()
        {
            HttpResponseMessage response = PostJson("api/Service", new
            {
                petitions = new object[]
                {
                    new { type = 0, items = new[] { Item("script", "no_existe") } },
                    new { type = 1, table = "NO_EXISTE", items = new[] { Item("A", 1) } }
                }
            });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            JsonElement errors = response.Json();
            Assert.Equal("no_existe", errors[0].GetProperty("origin").GetString());
            Assert.Contains("no_existe", errors[1].GetProperty("message").GetString());
            // A body that is not JSON fails with 500 as well.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("api/Service", "not json").StatusCode);
        }

        [Fact]
        public void Grids_answer_the_script_rows_with_their_filters()
        {
            int id = BalanceTests.Integrar("[{\"cuenta\":\"101\",\"debe\":1,\"haber\":0},{\"cuenta\":\"201\",\"debe\":0,\"haber\":1}]");
            Post($"v1/Balance/ProcesarInformacionPorId/{id}", "");

            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { { "id", id.ToString() }, { "ConnectTo", "SRVSQL_MISC" }, { "TypeTo", "0" } });
            JsonElement table = Http.PostAsync("api/Service/DataTables/q_balance_obtener_integracion_detalle", form).Result.Json();
            // recordsTotal counts both detail lines of the integration.
            Assert.Equal(2, table.GetProperty("recordsTotal").GetInt32());
            Assert.Equal(2, table.GetProperty("data").GetArrayLength());

            foreach (string grid in new[] { "DataGrid", "DataTreeGrid" })
            {
                JsonElement result = PostJson($"api/Service/{grid}/q_balance_obtener_integracion_detalle", new
                {
                    items = new[] { Item("id", id.ToString()), Item("TypeTo", "0"), Item("pagenum", "-1") },
                    filters = new[] { new { column = "cuenta", value = "20" } }
                }).Json();
                // The filter "20" leaves only account 201, while recordsTotal still counts both
                // rows.
                Assert.Equal(2, result.GetProperty("recordsTotal").GetInt32());
                Assert.Equal("201", result.GetProperty("data").EnumerateArray().Single().GetProperty("cuenta").GetString());
            }
        }

        [Fact]
        public void Files_are_uploaded_then_viewed_inline_or_sent_as_attachments()
        {
            MultipartFormDataContent form = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.ASCII.GetBytes("uno")), "a", "a.txt" },
                { new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.4 dos")), "b", "b.pdf" }
            };
            JsonElement pdf = Http.PostAsync("api/Service/Upload/Log", form).Result.Json();
            // With two files, the answer describes the second one.
            Assert.Equal("b.pdf", pdf.GetProperty("nameFile").GetString());
            // The path climbs from the test output directory to the service's App_Data.
            Assert.Contains("Conexion entrante", File.ReadAllText("../../../../src/App_Data/log.txt"));
            string txt = PostJson("api/Service/UploadBase64", new { Filename = "c.txt", Base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("tres")) }).Json().GetProperty("token").GetString();

            HttpResponseMessage view = Get($"api/Service/ViewFile/{pdf.GetProperty("token").GetString()}");
            Assert.Equal("application/pdf", view.Content.Headers.ContentType.MediaType);
            // PDFs open inline and other files download as attachments.
            Assert.Equal("inline", view.Content.Headers.ContentDisposition.DispositionType);
            view = Get($"api/Service/ViewFile/{txt}");
            Assert.Equal("attachment", view.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("tres", Encoding.ASCII.GetString(Get($"api/Service/DownloadFile/{txt}").Bytes()));
            // An unknown token gives 404 on both routes.
            Assert.Equal(HttpStatusCode.NotFound, Get("api/Service/ViewFile/no-existe").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Get("api/Service/DownloadFile/no-existe").StatusCode);
        }

        [Fact]
        public void DownloadTemplate_sends_the_script_rows_as_xlsx()
        {
            HttpResponseMessage template = Get("api/Service/DownloadTemplate/plantilla_conciliacion/extracto/001");
            Assert.Equal("extracto.xlsx", template.Content.Headers.ContentDisposition.FileName);
            // The header has an accent, which relies on the entries being read as UTF-8.
            Assert.Contains("Descripción del movimiento", XlsxText(template.Bytes()));
        }

        [Fact]
        public void CreatePDFDocument_renders_the_queried_values_into_a_stored_pdf()
        {
            int id = BalanceTests.Integrar("[{\"cuenta\":\"601\",\"debe\":12.5,\"haber\":0},{\"cuenta\":\"421\",\"debe\":0,\"haber\":12.5}]", "PDF1");
            Post($"v1/Balance/ProcesarInformacionPorId/{id}", "");
            JsonElement result = PostJson("api/Service/CreatePDFDocument", new
            {
                formato = "formato_balance_integracion",
                nombre_documento = "balance",
                papel = "A5",
                querys = new[]
                {
                    new { name = "cabecera", args = new[] { Item("script", "q_balance_obtener_integracion_por_id"), Item("id", id.ToString()), Item("modeWork", "d"), Item("connectTo", "SRVSQL_MISC") } },
                    new { name = "lineas", args = new[] { Item("script", "q_balance_obtener_integracion_detalle"), Item("id", id.ToString()), Item("modeWork", "l") } }
                }
            }).Json();
            HttpResponseMessage pdf = Get($"api/Service/ViewFile/{result.GetProperty("token").GetString()}");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            string text = PdfText(pdf.Bytes());
            // The header query supplies the reference, and the detail query the numbered lines.
            Assert.Contains("Referencia: PDF1", text);
            Assert.Contains("(1  601  12.50  0.00)", text);
            // An unknown script in any query fails the whole document.
            Assert.Equal(HttpStatusCode.InternalServerError, PostJson("api/Service/CreatePDFDocument", new { formato = "formato_balance_integracion", querys = new[] { new { name = "x", args = new[] { Item("script", "no_existe") } } } }).StatusCode);
        }

        [Fact]
        public void SendPrinter_queues_numbered_per_empresa_and_impresora()
        {
            foreach (string impresora in new[] { "P1", "P1", "P2" })
            {
                PostJson("api/Service/SendPrinter", new { empresa = Empresa, impresora, formato = "f", papel = "A4", copias = 2 });
            }
            // LIKE 'P_' leaves out printers A and B, which other tests add under the same empresa.
            Assert.Equal("P1|1|2\nP1|2|2\nP2|1|2", Sql($"SELECT C_IMPRESORA, C_COLA, CANT_COPIAS FROM EMPRESA_IMPRESORA_COLA WHERE C_EMPRESA = '{Empresa}' AND C_IMPRESORA LIKE 'P_' ORDER BY 1, 2"));
        }

        [Fact]
        public void Conciliacion_replaces_the_movements_of_the_period_with_the_statement_downloaded_as_excel()
        {
            // January gets two movements and February one old row, which the upload below must
            // replace.
            Sql($"INSERT INTO CONCILIACION_MOVIMIENTO VALUES ('{Empresa}', 2026, 1, 'BCP', '191', 1, '2026-01-05', 'Deposito', 100), ('{Empresa}', 2026, 1, 'BCP', '191', 2, '2026-01-09', 'Cheque', -40.5), ('{Empresa}', 2026, 2, 'BCP', '191', 1, '2026-02-01', 'Viejo', 1)");
            HttpResponseMessage excel = Http.PostAsync("api/Service/DownloadExcel/q_conciliacion_obtener_movimientos", new FormUrlEncodedContent(new Dictionary<string, string>
                { { "empresa", Empresa }, { "anio", "2026" }, { "mes", "1" }, { "banco", "BCP" }, { "cuenta", "191" }, { "namefile", "extracto" } })).Result;
            Assert.StartsWith("extracto_", excel.Content.Headers.ContentDisposition.FileName);
            byte[] statement = excel.Bytes();

            // January's statement is uploaded again as February's.
            HttpResponseMessage response = Get($"api/Service/ProcesarFormatoConciliacion/{Empresa}/2026/2/BCP/191/{Token(statement, "extracto.xlsx")}");
            Assert.Equal("Se cargaron 2 movimientos.", response.Json().GetString());
            // "Viejo" is gone, and the items keep the statement's numbering and amounts.
            Assert.Equal("1|2026-01-05|Deposito|100.00\n2|2026-01-09|Cheque|-40.50", Sql($"SELECT ITEM, FECHA, DESCRIPCION, MONTO FROM CONCILIACION_MOVIMIENTO WHERE C_EMPRESA = '{Empresa}' AND MES = 2 ORDER BY ITEM"));

            // An unknown token fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Get($"api/Service/ProcesarFormatoConciliacion/{Empresa}/2026/2/BCP/191/no-existe").StatusCode);
        }

        [Fact]
        public void TipoCambioSbs_answers_the_rates_of_the_range()
        {
            JsonElement range = Get("api/Service/ObtenerTipoCambioSbs/2026-12-01/2026-12-02").Json().GetProperty("data");
            // Several currencies share a date, hence Distinct.
            Assert.Equal(new[] { "2026-12-01", "2026-12-02" }, range.EnumerateArray().Select(r => r.GetProperty("fecha").GetString()).Distinct());
            JsonElement day = Get("api/Service/ObtenerTipoCambioSbs/2026-12-03").Json().GetProperty("data");
            Assert.Equal(3.382m, day.EnumerateArray().Single(r => r.GetProperty("moneda").GetString() == "USD").GetProperty("venta").GetDecimal());
            // A range with no rates gives an empty array rather than an error.
            Assert.Equal(0, Get("api/Service/ObtenerTipoCambioSbs/2020-01-01/2020-01-31").Json().GetProperty("data").GetArrayLength());
        }

        [Fact]
        public void Solver_sales_are_copied_once_and_grouped_by_unidad_de_negocio()
        {
            Assert.Equal(HttpStatusCode.OK, Get("api/Service/ProcesarIntegracion").StatusCode);
            // A second run must not copy the same sales again, so the count stays 4.
            Assert.Equal(HttpStatusCode.OK, Get("api/Service/ProcesarIntegracion").StatusCode);
            Assert.Equal("4", Sql("SELECT COUNT(*) FROM VENTA_SOLVER"));

            JsonElement units = Get("api/Service/ObtenerCentroCostoDetallado/001/2026/PEN/11/11").Json();
            // UN01 totals 150.50 from two sales and UN02 200.00 from one.
            Assert.Equal("UN01|Tienda Lima|150.50|2 UN02|Tienda Arequipa|200.00|1", string.Join(" ", units.EnumerateArray().Select(u =>
                $"{u.GetProperty("codigo")}|{u.GetProperty("nombre")}|{u.GetProperty("total")}|{u.GetProperty("detalle").GetArrayLength()}")));
            // The extra segments narrow the result to unit UN01.
            units = Get("api/Service/ObtenerCentroCostoDetallado/001/2026/PEN/11/11/P001/UN01").Json();
            Assert.Equal("V0001", units.EnumerateArray().Single().GetProperty("detalle").EnumerateArray().Single().GetProperty("c_venta").GetString());
        }
    }
}
