using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Drives the running service (start.sh) over HTTP and reads its database with psql.
    public static class Api
    {
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };

        public static HttpResponseMessage Post(string url, string body)
        {
            return Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        public static HttpResponseMessage PostJson(string url, object body)
        {
            return Post(url, JsonSerializer.Serialize(body));
        }

        public static HttpResponseMessage Get(string url)
        {
            return Http.GetAsync(url).Result;
        }

        public static byte[] Bytes(this HttpResponseMessage response)
        {
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        public static string Token(byte[] file, string name)
        {
            MultipartFormDataContent form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
            // The upload answer's "token" is what other endpoints take in place of the file.
            return Http.PostAsync("api/Service/Upload", form).Result.Json().GetProperty("token").GetString();
        }

        public static object Item(string name, object value)
        {
            return new { name, value };
        }

        public static string PdfText(byte[] pdf)
        {
            StringBuilder text = new StringBuilder();
            // The lookbehind keeps "endstream" from matching, so each match marks where a stream
            // body starts. The result joins every stream that inflates, so asserts can only look
            // for substrings.
            foreach (Match stream in Regex.Matches(Encoding.Latin1.GetString(pdf), @"(?<!end)stream\r?\n"))
            {
                int start = stream.Index + stream.Length;
                try
                {
                    text.Append(new StreamReader(new ZLibStream(new MemoryStream(pdf, start, pdf.Length - start), CompressionMode.Decompress), Encoding.Latin1).ReadToEnd());
                }
                catch (InvalidDataException)
                {
                }
            }
            return text.ToString();
        }

        public static string XlsxText(byte[] xlsx)
        {
            using ZipArchive zip = new ZipArchive(new MemoryStream(xlsx));
            // Joins the raw XML of every entry, shared strings included, so only substring checks
            // make sense.
            return string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        public static JsonElement Json(this HttpResponseMessage response)
        {
            return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
        }

        public static string Sql(string query)
        {
            // -qAt prints bare rows, with fields split by "|" and rows by newlines, which is the
            // shape the asserts compare, as in "A|1\nB|2".
            return Run("psql", "-h", "127.0.0.1", "-U", "servicesmvc", "-d", "servicesmvc", "-qAt", "-F", "|", "-c", query);
        }

        public static string Run(string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["PGPASSWORD"] = "servicesmvc";
            using Process process = Process.Start(info);
            // Stdout is read to the end before waiting, so a full pipe cannot stall the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test and shows stderr as the message.
            Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
            return output.Trim();
        }
    }
}
