/*
 * Web API filter that gzips the response body after the action runs when the request's
 * Accept-Encoding lists exactly gzip. It replaces the content with the compressed bytes and copies
 * the original headers across.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Filters;

namespace global.helper.Api
{
    public class CompressApi : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            HttpContent content = context.Response?.Content;
            // Responses without content, and requests that do not list gzip, pass through
            // unchanged.
            if (content == null || !context.Request.Headers.AcceptEncoding.Any(e => e.Value == "gzip")) return;

            byte[] bytes = content.ReadAsByteArrayAsync().Result;
            MemoryStream compressed = new MemoryStream();
            // leaveOpen keeps compressed usable; disposing the GZipStream writes the final block
            // before ToArray.
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress, true))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            ByteArrayContent zipped = new ByteArrayContent(compressed.ToArray());
            // Content-Length is dropped because the compressed size differs; the new content
            // reports its own length.
            foreach (var header in content.Headers.Where(h => h.Key != "Content-Length"))
            {
                zipped.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            zipped.Headers.ContentEncoding.Add("gzip");
            context.Response.Content = zipped;
        }
    }
}
