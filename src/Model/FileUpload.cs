/*
 * Upload metadata holding a file name, a length, and a token made of a GUID's first 35 characters.
 */
using System;
using System.Web;

namespace services.mvc.api.Model
{
    public class FileUpload
    {
        public String nameFile = "";
        public String token = Guid.NewGuid().ToString().Substring(0, 35);
        public Double length = 0;
    }
}
