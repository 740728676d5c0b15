/*
 * Pairs a file name, which defaults to empty, with its content as Base64 text; Base64 stays null
 * until assigned.
 */
namespace services.mvc.api.Model
{
    public class Base64Upload
    {
        private string filename = "";       
        private string base64;
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        public string Base64
        {
            get { return base64; }
            set { base64 = value; }
        }
    }
}
