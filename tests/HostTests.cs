using System.Net;
using static tests.Api;

namespace tests
{
    public class HostTests
    {
        [Fact]
        public void Home_page_names_the_service()
        {
            // An empty path requests the site root.
            HttpResponseMessage response = Http.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<h1>services.mvc.api</h1>", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Cors_policy_answers_preflight_and_marks_every_answer()
        {
            HttpRequestMessage preflight = new HttpRequestMessage(HttpMethod.Options, "api/Balance/Integracion");
            preflight.Headers.Add("Origin", "http://example.test");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            HttpResponseMessage response = Http.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The preflight must allow any origin, method and header.
            Assert.Equal("* * *", string.Join(" ", new[] { "Origin", "Methods", "Headers" }.Select(h => response.Headers.GetValues("Access-Control-Allow-" + h).Single())));

            // Error answers must carry the CORS header too.
            response = Post("v1/Balance/ProcesarInformacionPorId/999999", "");
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }
    }
}
