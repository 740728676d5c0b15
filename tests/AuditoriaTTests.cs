using System.Text;
using static tests.Api;

namespace tests
{
    /// <summary>
    /// xUnit builds the fixture once per class, so every test reads the same processed documents.
    /// </summary>
    public class AuditoriaTTests(AuditoriaTTests.Auditoria a) : IClassFixture<AuditoriaTTests.Auditoria>
    {
        /// <summary>
        /// Deriving from Emision runs the e-invoicing setup first, which supplies Ruc and the
        /// accepted F001-1 whose XML is the first file.
        /// </summary>
        public class Auditoria : EFacturacionTests.Emision
        {
            /// <summary>
            /// A fresh eight-character empresa keeps these rows apart from earlier runs, and every
            /// query filters on it.
            /// </summary>
            public readonly string Empresa = Guid.NewGuid().ToString("N").Substring(0, 8);

            public Auditoria()
            {
                // Issued in November with a three-character series and a nine-digit number, so
                // ValidacionPLE has rules to break.
                string ubl = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"><ID>E01-123456789</ID><IssueDate>2026-11-30</IssueDate><InvoiceTypeCode>01</InvoiceTypeCode>"
                    + "<AccountingSupplierParty><Party><PartyIdentification><ID>20100000001</ID></PartyIdentification></Party></AccountingSupplierParty><LegalMonetaryTotal><PayableAmount>50.00</PayableAmount></LegalMonetaryTotal>"
                    + "<InvoiceLine><InvoicedQuantity>5</InvoicedQuantity><LineExtensionAmount>50.00</LineExtensionAmount><Item><Description>Papel</Description></Item></InvoiceLine></Invoice>";
                // File ITEMs are numbered 1 to 3 in this order: the stored XML of invoice F001-1,
                // the uploaded UBL, and a text file that cannot be parsed.
                string[] archivos = { $"{Ruc}-01-F001-1.xml", Token(Encoding.UTF8.GetBytes(ubl), "compra.xml"), Token(Encoding.UTF8.GetBytes("no es xml"), "nota.txt") };
                PostJson("api/Service", new
                {
                    petitions = archivos.Select((token, i) => (object)new { type = 1, table = "AUD_PROCESO_ARCHIVO", items = new[] { Item("C_EMPRESA", Empresa), Item("ID_PROCESO", 1), Item("ITEM", i + 1), Item("TOKEN", token) } })
                        .Append(new { type = 1, table = "AUD_PROCESO", items = new[] { Item("C_EMPRESA", Empresa), Item("ID_PROCESO", 1), Item("ANIO", 2026), Item("MES", 12) } })
                        .Append(new { type = 1, table = "AUD_CHECKLIST", items = new[] { Item("C_EMPRESA", Empresa), Item("ID_CHECKLIST", 1) } })
                });
                Get($"api/AuditoriaT/ProcesarDocumento/{Empresa}/080100/1");
            }
        }

        /// <summary>
        /// Polls up to 40 times at 250 ms, about 10 s, and then asserts once more so a timeout
        /// reports the actual value. The table must be aliased d because the filter uses
        /// d.C_EMPRESA.
        /// </summary>
        void Esperar(string expected, string columnas, string tabla = "AUD_DOCUMENTO d")
        {
            string query = $"SELECT {columnas} FROM {tabla} WHERE d.C_EMPRESA = '{a.Empresa}' ORDER BY 1";
            for (int i = 0; i < 40 && Sql(query) != expected; i++) Thread.Sleep(250);
            Assert.Equal(expected, Sql(query));
        }

        [Fact]
        public void ProcesarDocumento_registers_the_invoices_and_logs_the_file_that_is_not_xml()
        {
            Esperar($"01|F001|1|2026-12-10|{a.Ruc}|236.00\n01|E01|123456789|2026-11-30|20100000001|50.00", "TIPO_COMPROBANTE, SERIE, NUMERO, FECHA, RUC, MONTO");
            // Three files and one error, the text file.
            Esperar("3|1", "CANT_ARCHIVOS, CANT_ERRORES", "AUD_PROCESO d");
            Assert.Contains("Data at the root level", Sql($"SELECT MENSAJE FROM AUD_PROCESO_LOG WHERE C_EMPRESA = '{a.Empresa}' AND TIPO = 'ERRORES'"));
        }

        [Fact]
        public void InformeDocumento_prints_the_documents_and_the_errors()
        {
            string text = PdfText(Get($"api/AuditoriaT/InformeDocumento/{a.Empresa}/080100/1").Bytes());
            Assert.Contains("Archivos: 3  Registrados: 2  Errores: 1", text);
            Assert.Contains($"01 F001-1 2026-12-10 RUC {a.Ruc} 236.00", text);
            Assert.Contains("Data at the root level", text);
        }

        [Fact]
        public void ValidarComprobanteSunat_by_id_and_by_period_stores_what_sunat_answers()
        {
            Get($"api/AuditoriaT/ValidarComprobanteSunatPorId/{a.Empresa}/{Sql($"SELECT MIN(ID_DOCUMENTO) FROM AUD_DOCUMENTO WHERE C_EMPRESA = '{a.Empresa}'")}/080100/1");
            // Only the lowest ID_DOCUMENTO is checked here, so the other row's columns stay null
            // and print as "|".
            Esperar("1|ACEPTADO\n|", "COD_ESTADO_SUNAT, ESTADO_SUNAT");
            Get($"api/AuditoriaT/ValidarComprobanteSunatPeriodo/{a.Empresa}/080100/2026/11/12/1");
            // The period from 11 to 12 covers both documents.
            Esperar("0|NO EXISTE\n1|ACEPTADO", "COD_ESTADO_SUNAT, ESTADO_SUNAT");
            Esperar("T", "IND_ESTADO", "AUD_CHECKLIST d");
        }

        [Fact]
        public void ValidacionPLE_stores_the_observations_of_each_rule()
        {
            Get($"api/AuditoriaT/ValidacionPLE/{a.Empresa}/080100/2026/12/12");
            // F001 breaks no rule, so its OBSERVACIONES is empty.
            Esperar("E01|RUC no válido; La serie debe tener 4 caracteres; El número debe tener hasta 8 dígitos; La fecha no corresponde al periodo\nF001|", "SERIE, OBSERVACIONES");
        }

        [Fact]
        public void GenerarConceptosComprobante_replaces_the_lines_of_each_xml()
        {
            Get($"api/AuditoriaT/GenerarConceptosComprobante/{a.Empresa}/080100/2026/12/12");
            // A second run must give the same three lines rather than doubling them.
            Get($"api/AuditoriaT/GenerarConceptosComprobante/{a.Empresa}/080100/2026/12/12");
            Esperar("Papel|5.000|50.00\nServicio 1|1.000|100.00\nServicio 2|2.000|100.00", "c.DESCRIPCION, c.CANTIDAD, c.MONTO", "AUD_DOCUMENTO d JOIN AUD_DOCUMENTO_CONCEPTO c ON c.ID_DOCUMENTO = d.ID_DOCUMENTO");
        }
    }
}
