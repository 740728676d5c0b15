/*
 * Builds an Excel template by running the named query script with the empresa parameter and
 * returning the sheet bytes, name and length; the cast holds because ExcelWriter.Write returns a
 * MemoryStream.
 */
using System.Collections.Generic;
using System.IO;

namespace domain.files
{
    public class MasiveResult
    {
        public string nameFile;
        public long length;
        public byte[] content;
    }

    public class ServiceMasive
    {
        public static MasiveResult DownloadTemplate(string template, string nameFile, string empresa)
        {
            MemoryStream file = (MemoryStream)domain.client.Utils.GetQueryToExcelDownload(template, new Dictionary<string, object> { { "empresa", empresa } });
            return new MasiveResult { nameFile = nameFile, length = file.Length, content = file.ToArray() };
        }
    }
}
