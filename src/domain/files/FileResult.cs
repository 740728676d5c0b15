/*
 * Carries a file's token, name, length and bytes; the bytes are left out of JSON, and GetStream
 * wraps them in a new MemoryStream.
 */
using System.IO;
using Newtonsoft.Json;

namespace domain.files
{
    public class FileResult
    {
        public string token;
        public string nameFile;
        public long length;
        [JsonIgnore]
        public byte[] content;

        public Stream GetStream()
        {
            return new MemoryStream(content);
        }
    }
}
