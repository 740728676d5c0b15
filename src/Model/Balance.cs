/*
 * Request body for balance integration holding data, a reference code, and a 35-character token
 * from a new GUID.
 */
using System;
using System.Web;

namespace services.mvc.api.Model
{
    public class Balance
    {
        public class Integracion
        {
            public string token = Guid.NewGuid().ToString().Substring(0, 35);
            public string data = "";
            public string codRef = "";
        }
    }
}
