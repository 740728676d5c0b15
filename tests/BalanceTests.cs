using System.Net;
using static tests.Api;

namespace tests
{
    public class BalanceTests
    {
        /// <summary>
        /// data travels as a JSON string, and the answer's "data" is the new row id.
        /// </summary>
        internal static int Integrar(string data, string codRef = "R1")
        {
            HttpResponseMessage response = PostJson("api/Balance/Integracion", new { data, codRef });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Json().GetProperty("data").GetInt32();
        }

        [Fact]
        public void Integracion_answers_the_next_id_and_stores_the_row_pending()
        {
            int first = Integrar("[]");
            int second = Integrar("[]", "R2");
            // Ids are consecutive only because tests do not run in parallel.
            Assert.Equal(first + 1, second);
            // A new row is stored with IND_ESTADO '&' and the given reference.
            Assert.Equal("&|R2", Sql($"SELECT IND_ESTADO, ID_REF FROM balance.integracion WHERE ID = {second}"));
        }

        [Fact]
        public void Integracion_of_a_body_that_is_not_json_or_does_not_fit_answers_the_errors()
        {
            HttpResponseMessage response = Post("api/Balance/Integracion", "not json");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("deserializ", response.Json()[0].GetProperty("message").GetString());

            // Sixty characters are more than the reference column holds, so the database rejects
            // the row.
            response = PostJson("api/Balance/Integracion", new { data = "[]", codRef = new string('x', 60) });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("too long", response.Json()[0].GetProperty("message").GetString());
        }

        [Fact]
        public void ProcesarInformacionPorId_writes_the_numbered_lines_and_marks_only_that_row()
        {
            int one = Integrar("[{\"cuenta\":\"101\",\"debe\":500,\"haber\":0},{\"cuenta\":\"401\",\"debe\":0,\"haber\":500}]");
            // This row is never processed and must stay '&'.
            int other = Integrar("[{\"cuenta\":\"102\",\"debe\":7.5,\"haber\":0}]");

            Assert.Equal(HttpStatusCode.OK, Post($"v1/Balance/ProcesarInformacionPorId/{one}", "").StatusCode);
            // Lines are numbered from 1 in input order, with amounts stored to two decimals.
            Assert.Equal("1|101|500.00|0.00\n2|401|0.00|500.00", Sql($"SELECT ITEM, CUENTA, DEBE, HABER FROM balance.integracion_detalle WHERE ID_INTEGRACION = {one} ORDER BY ITEM"));
            Assert.Equal("P", Sql($"SELECT IND_ESTADO FROM balance.integracion WHERE ID = {one}"));
            Assert.Equal("&", Sql($"SELECT IND_ESTADO FROM balance.integracion WHERE ID = {other}"));
        }

        [Fact]
        public void ProcesarInformacionPorId_of_an_id_that_does_not_exist_answers_an_error()
        {
            HttpResponseMessage response = Post("v1/Balance/ProcesarInformacionPorId/999999", "");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("999999", response.Json()[0].GetProperty("message").GetString());
        }
    }
}
