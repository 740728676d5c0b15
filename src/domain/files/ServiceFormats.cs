/*
 * Renders a text template into a PDF. The file App_Data/formatos/<format>.txt is filled with the
 * parameters as a Mustache template through Stubble. Each resulting line becomes a 9-point
 * Helvetica paragraph, and the PDF bytes are returned. When a server directory is given, the PDF
 * is also stored through ServiceFiles.Upload and its token returned.
 */
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Stubble.Core.Builders;

namespace domain.files
{
    public class FormatResult
    {
        public string token;
        public string nombre_archivo;
        public byte[] content;
    }

    public class ServiceFormats
    {
        public static FormatResult CreateFormatPDF(string format, string v_name, Dictionary<string, object> parameters, string paper)
        {
            // Uses an empty description and no directory, so nothing is uploaded and token stays
            // null.
            return CreateFormatPDF(format, v_name, "", null, parameters, paper);
        }

        public static FormatResult CreateFormatPDF(string format, string v_name, string v_description, string drectoryserver, Dictionary<string, object> parameters, string paper)
        {
            string template = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "App_Data", "formatos", format + ".txt"));
            string text = new StubbleBuilder().Build().Render(template, parameters);

            MemoryStream pdf = new MemoryStream();
            // paper is a page size name read by PageSize.GetRectangle; empty or null means A4.
            Document document = new Document(PageSize.GetRectangle(string.IsNullOrEmpty(paper) ? "A4" : paper));
            PdfWriter.GetInstance(document, pdf);
            document.AddTitle(v_name);
            document.AddSubject(v_description);
            document.Open();
            Font font = FontFactory.GetFont(FontFactory.HELVETICA, 9);
            // Carriage returns are removed first, so CRLF and LF line ends split the same way.
            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                // An empty line becomes a single space, so it is still added as its own paragraph.
                document.Add(new Paragraph(line.Length == 0 ? " " : line, font));
            }
            // Closing the document finishes the PDF; ToArray can still read a MemoryStream after
            // it has been closed.
            document.Close();

            FormatResult result = new FormatResult { nombre_archivo = v_name + ".pdf", content = pdf.ToArray() };
            if (!string.IsNullOrEmpty(drectoryserver))
            {
                result.token = ServiceFiles.Upload(result.content, result.nombre_archivo, directory: drectoryserver).token;
            }
            return result;
        }
    }
}
