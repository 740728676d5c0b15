/*
 * Exposes HTTP endpoints, each reachable under both a v1/ and an api/ route prefix, that turn
 * request bodies, form fields or route values into calls on domain and use-case services and shape
 * the results for the client. Post, DataTables, DataGrid and DataTreeGrid all build a
 * ClientRequest holding Petition objects and run Execute. Grid actions repack the first response
 * into a Datatable with paging counts, and errors left on the request's errores become an
 * ErrorResult. File actions hand uploaded bytes to ServiceFiles and send stored files, templates
 * or Excel exports back with Content-Disposition headers. CreatePDFDocument and SendPrinter both
 * read a DocumentoDynamicConfig body; the first runs its queries and renders a PDF, and the second
 * inserts a print-queue row.
 */
using domain.client.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using services.mvc.api.Model;
using global.helper.Api;
using static System.Convert;

namespace services.mvc.api.Controllers
{
    /// <summary>
    /// The class-level attributes apply CompressApi to every action and allow cross-origin calls
    /// from any origin, with any header and any method.
    /// </summary>
    [CompressApi]
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ServiceController : ApiController
    {
        /// <summary>
        /// A plain GET on the base route does no work and always answers with a JSON-wrapped
        /// "error" string; requests are executed only through Post.
        /// </summary>
        [Route("v1/Service")]
        [Route("api/Service")]
        public IHttpActionResult Get()
        {
            return Json(new global.helper.Format.Format_JSON<string>("error"));
        }

        /// <summary>
        /// The body is a JSON ClientRequest whose petitions are executed. The action returns the
        /// list of ClientResponse, or an ErrorResult when either the call threw or Execute left
        /// errors on the request.
        /// </summary>
        [Route("v1/Service")]
        [Route("api/Service")]
        public IHttpActionResult Post()
        {
            // Stays an empty list if deserialization or Execute throws; in that case the error
            // branch below returns instead.
            List<ClientResponse> result = new List<ClientResponse>();

            HttpContent requestContent = Request.Content;
            // .Result blocks until the whole body has been read as a string, which keeps this
            // action synchronous.
            string jsonContent = requestContent.ReadAsStringAsync().Result;

            // Created before the try so that request.errores can still be read after a
            // deserialization failure; in that case it belongs to this fresh instance and not to
            // anything the client sent.
            ClientRequest request = new ClientRequest();
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClientRequest));
            // DataContractJsonSerializer reads from a stream, so the body string is turned back
            // into UTF-8 bytes.
            MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
            List<ErrorResult.Error> errores = new List<ErrorResult.Error>();
            try
            {
                // ReadObject throws on malformed JSON or mismatched types. That failure, or one
                // from Execute, lands in the catch as a single "Base" error with a new Guid token
                // and the exception's stack trace as origin.
                request = (ClientRequest)deserializer.ReadObject(se);
                result = request.Execute();
            }
            catch (Exception ex)
            {
                errores.Add(new ErrorResult.Error()
                {
                    token = Guid.NewGuid().ToString(),
                    number = 0,
                    type = "Base",
                    origin = ex.StackTrace,
                    message = ex.Message
                });
            }

            // Two error sources are merged here: the exception caught above and the errors
            // recorded on request.errores. Example: one exception plus two recorded errors yields
            // an ErrorResult with three entries, the exception first.
            if (errores.Count != 0 || request.errores.Count != 0)
            {
                foreach (ClientResponse.ErrorClientResponse error in request.errores)
                {
                    errores.Add(new ErrorResult.Error()
                    {
                        token = error.token,
                        number = error.number,
                        type = error.type,
                        origin = error.origin,
                        message = error.message
                    });
                }
                return new ErrorResult(errores, Request);
            }
            return Ok(result);
        }

        /// <summary>
        /// Builds a grid from posted form fields instead of a JSON body. Every form field becomes a
        /// "value" item of one petition; ConnectTo also picks the connection, and TypeTo sets the
        /// petition type with the route id as table. There is no try/catch, so any exception
        /// reaches Web API's own error handling.
        /// </summary>
        [Route("v1/Service/DataTables/{id}")]
        [Route("api/Service/DataTables/{id}")]
        [HttpGet, HttpPost]
        public IHttpActionResult DataTables(string id)
        {

            ClientRequest request = new ClientRequest();
            ClientRequest.Petition pet = new ClientRequest.Petition();
            Datatable grid = new Datatable();

            foreach (var item in HttpContext.Current.Request.Form.AllKeys)
            {
                pet.add_item(name: item, value: HttpContext.Current.Request.Form[item], type: "value");
                // ConnectTo and TypeTo have already been added as items above; these checks copy
                // them onto the request and the petition as well.
                if (item == "ConnectTo")
                {
                    request.connectTo = HttpContext.Current.Request.Form[item];
                }
                if (item == "TypeTo")
                {

                    // ToInt32 throws on a non-numeric TypeTo. When TypeTo is absent, pet.type
                    // keeps its initial value and pet.table is never set.
                    pet.type = ToInt32(HttpContext.Current.Request.Form[item]);
                    pet.table = id;
                }
            }
            // For types 0 and 4 the route id is also sent as a "script" item. Example: TypeTo=4
            // with id "ABC" gives table "ABC" plus an extra item script=ABC. With TypeTo=1, "ABC"
            // is only the table name.
            if (pet.type == 0 || pet.type == 4)
            {
                pet.add_item(name: "script", value: id, type: "value");
            }

            request.petitions.Add(pet);
            // One petition is added here and only result[0] is read; an empty result list would
            // make that index throw.
            List<ClientResponse> result = request.Execute();
            // draw is always 1 and is not echoed from the client.
            grid.draw = 1;

            // recordsTotal is the count reported by the server, while recordsFiltered is the
            // number of rows actually returned. Example: rowsCount 250 with 10 rows on the page
            // gives recordsTotal 250 and recordsFiltered 10.
            grid.data = result[0].rows;
            grid.recordsTotal = result[0].rowsCount;
            grid.recordsFiltered = result[0].rows.Count;

            // total and totalrecords repeat rowsCount for grid clients that read those names
            // instead.
            grid.total = result[0].rowsCount;
            grid.totalrecords = result[0].rowsCount;

            // Errors from the first response travel inside the grid as plain messages rather than
            // as an ErrorResult, so this action always answers with grid JSON.
            foreach (var error in result[0].errors)
            {
                grid.errors.Add(error.message);
            }

            return Json(grid);
        }

        /// <summary>
        /// Follows the DataTables flow, except that items come from a JSON GridConfig body and its
        /// filters are copied onto the petition. Errors recorded on request.errores produce an
        /// ErrorResult instead of being embedded in the grid.
        /// </summary>
        [Route("v1/Service/DataGrid/{id}")]
        [Route("api/Service/DataGrid/{id}")]
        [HttpGet, HttpPost]
        public IHttpActionResult DataGrid(string id)
        {
            ClientRequest request = new ClientRequest();
            ClientRequest.Petition pet = new ClientRequest.Petition();
            Datatable grid = new Datatable();

            HttpContent requestContent = Request.Content;
            string jsonContent = requestContent.ReadAsStringAsync().Result;

            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.GridConfig));
            MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));

            // Deserialization sits outside any try, so malformed JSON surfaces as an unhandled
            // exception rather than an ErrorResult.
            ClientRequest.Petition.GridConfig gridConfig = (ClientRequest.Petition.GridConfig)deserializer.ReadObject(se);
            List<ErrorResult.Error> errores = new List<ErrorResult.Error>();

            pet.filters = gridConfig.filters;

            foreach (var item in gridConfig.items)
            {
                pet.add_item(name: item.name, value: item.value, type: "value");
                if (item.name == "ConnectTo")
                {
                    // item.value is typed as object, hence the ToString; a null value here would
                    // throw.
                    request.connectTo = item.value.ToString();
                }
                if (item.name == "pagenum" && item.value.ToString() == "-1")
                {
                    item.value = "0";
                }
                if (item.name == "TypeTo")
                {

                    // Convert.ToInt32 on an object accepts numbers and numeric strings and maps
                    // null to 0; any other value throws.
                    pet.type = ToInt32(item.value);
                    pet.table = id;
                }
            }
            // Same rule as in DataTables: types 0 and 4 also receive the route id as a "script"
            // item.
            if (pet.type == 0 || pet.type == 4)
            {
                pet.add_item(name: "script", value: id, type: "value");
            }

            request.petitions.Add(pet);
            List<ClientResponse> result = request.Execute();
            grid.draw = 1;

            // Counts are filled exactly as in DataTables: recordsTotal and both totals from
            // rowsCount, recordsFiltered from the rows returned.
            grid.data = result[0].rows;
            grid.recordsTotal = result[0].rowsCount;
            grid.recordsFiltered = result[0].rows.Count;

            grid.total = result[0].rowsCount;
            grid.totalrecords = result[0].rowsCount;

            // Only request.errores is checked here; unlike DataTables, result[0].errors is not
            // copied into the grid.
            if (request.errores.Count != 0)
            {
                foreach (ClientResponse.ErrorClientResponse error in request.errores)
                {
                    errores.Add(new ErrorResult.Error()
                    {
                        token = error.token,
                        number = error.number,
                        type = error.type,
                        origin = error.origin,
                        message = error.message
                    });
                }
                return new ErrorResult(errores, Request);
            }

            return Json(grid);
        }

        /// <summary>
        /// Same steps as DataGrid: a GridConfig body becomes one petition, the route id is the
        /// table, and request.errores decides between an ErrorResult and grid JSON. The only
        /// difference is that no pagenum value is rewritten.
        /// </summary>
        [Route("v1/Service/DataTreeGrid/{id}")]
        [Route("api/Service/DataTreeGrid/{id}")]
        [HttpGet, HttpPost]
        public IHttpActionResult DataTreeGrid(string id)
        {
            ClientRequest request = new ClientRequest();
            ClientRequest.Petition pet = new ClientRequest.Petition();
            Datatable grid = new Datatable();
            List<ErrorResult.Error> errores = new List<ErrorResult.Error>();

            HttpContent requestContent = Request.Content;
            string jsonContent = requestContent.ReadAsStringAsync().Result;

            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.GridConfig));
            MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));

            // As in DataGrid, malformed JSON throws here without being caught.
            ClientRequest.Petition.GridConfig gridConfig = (ClientRequest.Petition.GridConfig)deserializer.ReadObject(se);

            pet.filters = gridConfig.filters;

            foreach (var item in gridConfig.items)
            {
                pet.add_item(name: item.name, value: item.value, type: "value");
                if (item.name == "ConnectTo")
                {
                    request.connectTo = item.value.ToString();
                }
                if (item.name == "TypeTo")
                {

                    // TypeTo goes through the same Convert.ToInt32 rules as in DataGrid.
                    pet.type = ToInt32(item.value);
                    pet.table = id;
                }
            }
            if (pet.type == 0 || pet.type == 4)
            {
                pet.add_item(name: "script", value: id, type: "value");
            }

            request.petitions.Add(pet);
            List<ClientResponse> result = request.Execute();
            grid.draw = 1;

            // result[0] is the single petition's response; its counts feed the grid fields as in
            // the other grid actions.
            grid.data = result[0].rows;
            grid.recordsTotal = result[0].rowsCount;
            grid.recordsFiltered = result[0].rows.Count;

            grid.total = result[0].rowsCount;
            grid.totalrecords = result[0].rowsCount;


            if (request.errores.Count != 0)
            {
                foreach (ClientResponse.ErrorClientResponse error in request.errores)
                {
                    errores.Add(new ErrorResult.Error()
                    {
                        token = error.token,
                        number = error.number,
                        type = error.type,
                        origin = error.origin,
                        message = error.message
                    });
                }
                return new ErrorResult(errores, Request);
            }

            return Json(grid);
        }

        /// <summary>
        /// Stores every multipart file through ServiceFiles.Upload. result is overwritten on each
        /// file, so with several files only the last successful FileResult is returned. A single
        /// failing file turns the whole response into an ErrorResult, even if other files were
        /// stored.
        /// </summary>
        [Route("v1/Service/Upload/{id?}")]
        [Route("api/Service/Upload/{id?}")]
        [HttpPost]
        public IHttpActionResult Upload(string id = null)
        {

            List<ErrorResult.Error> errores = new List<ErrorResult.Error>();
            domain.files.FileResult result = new domain.files.FileResult();
            // Enumerating Files yields the form field keys, which are then used to look up each
            // HttpPostedFile.
            foreach (string file in HttpContext.Current.Request.Files)
            {
                try
                {
                    HttpPostedFile currentfile = HttpContext.Current.Request.Files[file];
                    Stream VFile = currentfile.InputStream;
                    byte[] bytes = null;
                    // The whole upload is buffered in memory as a byte array before it is handed
                    // on.
                    using (var memoryStream = new MemoryStream())
                    {
                        VFile.CopyTo(memoryStream);
                        bytes = memoryStream.ToArray();
                    }

                    // With id "Log", one timestamped line is written per file before the upload;
                    // the id has no other effect.
                    if (id != null && id == "Log")
                    {
                        global.helper.Utils.WriteLogToFile(string.Format("Conexion entrante {0}.", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")),"");
                    }

                    result = domain.files.ServiceFiles.Upload(bytes: bytes, filename: currentfile.FileName);
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is kept, with no token or stack trace, and the
                    // loop goes on to the next file.
                    errores.Add(new ErrorResult.Error()
                    {
                        message = ex.Message
                    });
                }
            }
            if (errores.Count != 0)
            {
                return new ErrorResult(errores, Request);
            }
            return Ok(result);
        }

        /// <summary>
        /// Takes a JSON body with Base64 and Filename and stores the decoded bytes. Bad JSON, an
        /// invalid base64 string or a failing upload all end in the catch and produce an
        /// ErrorResult.
        /// </summary>
        [Route("v1/Service/UploadBase64")]
        [Route("api/Service/UploadBase64")]
        [HttpPost]
        public IHttpActionResult UploadBase64()
        {
            domain.files.FileResult result = new domain.files.FileResult();


            HttpContent requestContent = Request.Content;
            string jsonContent = requestContent.ReadAsStringAsync().Result;

            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Base64Upload));
            MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
            List<ErrorResult.Error> errores = new List<ErrorResult.Error>();
            try
            {
                Base64Upload upload = (Base64Upload)deserializer.ReadObject(se);

                // FromBase64String throws a FormatException on malformed input, and on a null
                // string it throws as well; both are caught below.
                byte[] bytes = System.Convert.FromBase64String(upload.Base64);

                result = domain.files.ServiceFiles.Upload(bytes: bytes, filename: upload.Filename);
            }
            catch (Exception ex)
            {
                errores.Add(new ErrorResult.Error()
                {
                    origin = ex.StackTrace,
                    message = ex.Message
                });
            }

            if (errores.Count != 0)
            {
                return new ErrorResult(errores, Request);
            }
            return Ok(result);
        }

        /// <summary>
        /// Returns a stored file so that a browser can show PDF, JPG and PNG files inline, and
        /// downloads anything else. Any exception, such as a failed Download lookup, replaces the
        /// response with a bare 404.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("v1/Service/ViewFile/{id}")]
        [Route("api/Service/ViewFile/{id}")]
        public HttpResponseMessage ViewFile(string id)
        {
            HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                domain.files.FileResult file = domain.files.ServiceFiles.Download(id);

                string nameFile = file.nameFile;

                string extension = Path.GetExtension(nameFile);

                bool isView = false;

                byte[] bytes = file.content;

                result.Content = new ByteArrayContent(bytes);

                ContentDispositionHeaderValue contentDisposition;
                // The name is appended unquoted, so when it does not parse as a header value
                // TryParse fails and the disposition is left unset.
                if (ContentDispositionHeaderValue.TryParse("inline; filename=" + nameFile, out contentDisposition))
                {
                    result.Content.Headers.ContentDisposition = contentDisposition;
                }

                // Extensions are compared upper-cased, so "photo.Jpg" matches ".JPG" and is served
                // inline as image/jpeg. ".jpeg" matches none of the three and falls through to the
                // attachment branch.
                if (extension.ToUpper().Equals(".PDF"))
                {
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    isView = true;
                }
                if (extension.ToUpper().Equals(".JPG"))
                {
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    isView = true;
                }
                if (extension.ToUpper().Equals(".PNG"))
                {
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    isView = true;
                }

                // For other types the inline disposition is replaced by attachment and the length
                // is taken from file.length; no content type is set for them.
                if (isView == false)
                {
                    result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                    result.Content.Headers.ContentDisposition.FileName = file.nameFile;
                    result.Content.Headers.ContentLength = file.length;
                }
            }
            catch
            {
                result = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return result;

        }

        /// <summary>
        /// Always serves the stored file as an attachment, whatever its type, and any failure
        /// becomes a 404.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("v1/Service/DownloadFile/{id}")]
        [Route("api/Service/DownloadFile/{id}")]
        public HttpResponseMessage DownloadFile(string id)
        {
            HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                domain.files.FileResult file = domain.files.ServiceFiles.Download(id);
                result.Content = new ByteArrayContent(file.content);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = file.nameFile;
                result.Content.Headers.ContentLength = file.length;

            }
            catch
            {
                result = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return result;

        }

        /// <summary>
        /// Produces an .xlsx template for the given id and company. Failures become a 404 just as
        /// in the other download actions.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("v1/Service/DownloadTemplate/{id}/{name?}/{empresa?}")]
        [Route("api/Service/DownloadTemplate/{id}/{name?}/{empresa?}")]
        public HttpResponseMessage DownloadTemplate(string id, string name = "plantilla", string empresa = "")
        {
            HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                // If name arrives as null, the default is restored. Example: name null with id "X"
                // asks ServiceMasive for "plantilla.xlsx".
                if(name == null)
                {
                    name = "plantilla";
                }

                // The file name sent back comes from the MasiveResult and not from the name built
                // here.
                domain.files.MasiveResult masive = domain.files.ServiceMasive.DownloadTemplate(template: id, nameFile:$"{name}.xlsx",empresa);
                result.Content = new ByteArrayContent(masive.content);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                result.Content.Headers.ContentDisposition.FileName = masive.nameFile;
                result.Content.Headers.ContentLength = masive.length;

            }
            catch
            {
                result = Request.CreateResponse(HttpStatusCode.NotFound);
            }
            return result;

        }

        /// <summary>
        /// Builds an Excel export for id from the form and query-string values. Unlike the other
        /// downloads there is no try/catch, so a failure reaches Web API's error handling instead
        /// of becoming a 404.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("v1/Service/DownloadExcel/{id}")]
        [Route("api/Service/DownloadExcel/{id}")]
        public HttpResponseMessage DownloadExcel(string id)
        {

            // GetParams throws when the same key appears in both the form and the query string.
            Dictionary<string, object> parameters = GetParams();

            // Every collected parameter is passed along, including namefile, which is also used
            // below for the download name.
            Stream file = domain.client.Utils.GetQueryToExcelDownload(id, parameters);

          

            HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);

            string namefile = "";

            if (parameters.ContainsKey("namefile"))
            {
                namefile = parameters["namefile"].ToString();
            }

            // StreamContent sends from the stream's current position, so the stream is rewound to
            // send the whole workbook.
            file.Position = 0;
            result.Content = new StreamContent(file);
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // The name is namefile, an underscore, a 14-digit local timestamp and ".xlsx"; without
            // a namefile parameter it starts with the underscore.
            result.Content.Headers.ContentDisposition.FileName = namefile + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx";
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            // Reading Length needs a seekable stream, as the Position assignment above already
            // does.
            result.Content.Headers.ContentLength = file.Length;
            return result;

        }



        /// <summary>
        /// Runs each query in the JSON config against its own connection, collects the rows under
        /// the query's name, and renders the named PDF format from them. Any exception, including
        /// bad JSON, becomes an ErrorResult carrying the message and stack trace.
        /// </summary>
        [Route("v1/Service/CreatePDFDocument")]
        [Route("api/Service/CreatePDFDocument")]
        [HttpPost, HttpGet]
        public IHttpActionResult CreatePDFDocument()
        {
            try
            {

                HttpContent requestContent = Request.Content;
                string jsonContent = requestContent.ReadAsStringAsync().Result;

                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));

                ClientRequest.Petition.DocumentoDynamicConfig config = (ClientRequest.Petition.DocumentoDynamicConfig)deserializer.ReadObject(se);
                List<ErrorResult.Error> errores = new List<ErrorResult.Error>();

                
                // Maps each query name to the data the format reads: the full row list, a single
                // row, or an empty list.
                Dictionary<string, object> parametros = new Dictionary<string, object>();

                foreach (var item in config.querys)
                {
                    // Add throws on a repeated query name, which aborts the whole document through
                    // the catch.
                    parametros.Add(item.name, new List<Dictionary<string, object>>());

                    // Matching is by substring, so any arg whose name contains "connectTo" or
                    // "modeWork" counts and only the first match is used. These args also stay in
                    // item.args and are sent as petition items.
                    List<ClientRequest.Petition.ItemPetition> conectTo = item.args.Where(x => x.name.Contains("connectTo")).ToList();
                    List<ClientRequest.Petition.ItemPetition> modeWork = item.args.Where(x => x.name.Contains("modeWork")).ToList();

                    string connectTo = "";
                    string workType = "l"; //l = lista, d = primer registro

                    if (conectTo.Count != 0)
                    {
                        connectTo = conectTo[0].value.ToString();
                    }

                    // A mode other than "l" or "d" leaves the entry as the empty list set above.
                    if (modeWork.Count != 0)
                    {
                        workType = modeWork[0].value.ToString();
                    }

                    ClientRequest request = new ClientRequest()
                    {
                        connectTo = connectTo,
                        petitions = new List<ClientRequest.Petition>()
                        {
                            new ClientRequest.Petition()
                            {
                                items = item.args
                            }
                        }
                    };

                    // Each query runs as its own request with one petition, so result[0] is that
                    // query's response; any exception raised here goes to the catch.
                    List<ClientResponse> result = domain.client.Utils.ExecuteOrThrow(request);

                    if (workType == "l")
                    {
                        parametros[item.name] = result[0].rows;
                    }
                    if (workType == "d")
                    {
                        // In "d" mode a query with no rows keeps the empty list; with rowsCount 0,
                        // parametros[name] stays [] and holds no row.
                        if (result[0].rowsCount != 0)
                        {
                            parametros[item.name] = result[0].rows[0];
                        }
                    }
                }

                // The document name and paper come from the config, while the description and the
                // "Archivos-Temporal" directory name are fixed; the FormatResult is returned as
                // is.
                domain.files.FormatResult r = domain.files.ServiceFormats.CreateFormatPDF(
                    format: config.formato,
                    v_name: config.nombre_documento,
                    v_description: "Generador de PDF por Servicio",
                    drectoryserver: "Archivos-Temporal",
                    parameters: parametros,
                    paper: config.papel
                    );

                 

                return Ok(r);


            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }


        /// <summary>
        /// Queues a print job by inserting one row into EMPRESA_IMPRESORA_COLA built from the
        /// DocumentoDynamicConfig body. It runs no queries and renders no document itself.
        /// </summary>
        [Route("v1/Service/SendPrinter")]
        [Route("api/Service/SendPrinter")]
        [HttpPost, HttpGet]
        public IHttpActionResult SendPrinter()
        {
            try
            {

                HttpContent requestContent = Request.Content;
                string jsonContent = requestContent.ReadAsStringAsync().Result;

                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(ClientRequest.Petition.DocumentoDynamicConfig));
                MemoryStream se = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));

                ClientRequest.Petition.DocumentoDynamicConfig config = (ClientRequest.Petition.DocumentoDynamicConfig)deserializer.ReadObject(se);

                // connectTo is left unset on this request.
                ClientRequest request = new ClientRequest()
                {
                    petitions = new List<ClientRequest.Petition>() {
                        new ClientRequest.Petition()
                        {
                            // The petition is type 1 on a fixed table; its items are the row's
                            // column values.
                            type = 1,
                            table = "EMPRESA_IMPRESORA_COLA",
                            items = new List<ClientRequest.Petition.ItemPetition>()
                            {
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    // C_EMPRESA and C_IMPRESORA come from the config. C_COLA is
                                    // sent empty with a GetNextId action whose columns argument
                                    // lists those same two columns.
                                    name = "C_EMPRESA",
                                    value = config.empresa,
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "C_IMPRESORA",
                                    value = config.impresora
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "C_COLA",
                                    value = "",
                                    action = new ClientRequest.Petition.ItemAction()
                                    {
                                        name = "GetNextId",
                                        args = new List<ClientRequest.Petition.ItemPetition>(){
                                            new ClientRequest.Petition.ItemPetition() {
                                                name = "columns",
                                                value = "C_EMPRESA,C_IMPRESORA"
                                            }
                                        }
                                    }
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "COD_FORMATO",
                                    value = config.formato
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "PARAMETROS",
                                    value = jsonContent
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "FEC_CREAC",
                                    value = DateTime.Now
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "USU_CREAC",
                                    value = ""
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "IND_ESTADO",
                                    value = "&"
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "CANT_COPIAS",
                                    value = config.copias
                                },
                                new ClientRequest.Petition.ItemPetition()
                                {
                                    name = "COD_PAPEL",
                                    value = config.papel
                                }

                            }
                        }


                    }
                };


                // PARAMETROS above holds the raw request body, so every config field is stored,
                // not only those mapped to columns. FEC_CREAC is the server's local time and
                // USU_CREAC is empty.
                List<ClientResponse> r = request.Execute();

                List<ErrorResult.Error> errores = new List<ErrorResult.Error>();

                // Errors recorded by Execute are converted one by one as in Post. An exception
                // thrown anywhere above instead yields a single error from the catch.
                if (request.errores.Count != 0)
                {
                    foreach (ClientResponse.ErrorClientResponse error in request.errores)
                    {
                        errores.Add(new ErrorResult.Error()
                        {
                            token = error.token,
                            number = error.number,
                            type = error.type,
                            origin = error.origin,
                            message = error.message
                        });
                    }
                    return new ErrorResult(errores, Request);
                }

                return Ok(r);


            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }

        /// <summary>
        /// Passes the route values straight to the reconciliation use case and returns its string
        /// result; any exception becomes an ErrorResult.
        /// </summary>
        [Route("v1/Service/ProcesarFormatoConciliacion/{empresa}/{anio}/{mes}/{banco}/{cuenta}/{archivo}")]
        [Route("api/Service/ProcesarFormatoConciliacion/{empresa}/{anio}/{mes}/{banco}/{cuenta}/{archivo}")]
        [HttpPost, HttpGet]
        public IHttpActionResult ProcesarFormatoConciliacion(string empresa, int anio, int mes, string banco, string cuenta, string archivo)
        {
            try
            {
                string resp = usecase.conciliacion.v1.ProcesarConciliacion.ProcesarFormatoConciliacion(empresa, anio, mes, banco, cuenta, archivo);

                return Ok(resp);
            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }

        /// <summary>
        /// The only asynchronous action. fecha_fin is optional and defaults to empty, and both
        /// dates are forwarded as strings without parsing. Awaiting inside the try lets a failing
        /// TipoCambio reach the catch.
        /// </summary>
        [Route("v1/Service/ObtenerTipoCambioSbs/{fecha_inicio}/{fecha_fin?}")]
        [Route("api/Service/ObtenerTipoCambioSbs/{fecha_inicio}/{fecha_fin?}")]
        [HttpPost, HttpGet]
        public async Task<IHttpActionResult> ObtenerTipoCambioSbs(string fecha_inicio, string fecha_fin = "")
        {
            try
            {
                usecase.sbs.v1.UI.SBS api = new usecase.sbs.v1.UI.SBS();

                usecase.sbs.v1.ResultadoEN r = await api.TipoCambio(fecha_inicio, fecha_fin);

                

                return Ok(r);
            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }

        /// <summary>
        /// Takes no input and triggers the synchronization. It returns an empty 200 on success or
        /// an ErrorResult with the exception details.
        /// </summary>
        [Route("v1/Service/ProcesarIntegracion")]
        [Route("api/Service/ProcesarIntegracion")]
        [HttpPost, HttpGet]
        public IHttpActionResult ProcesarIntegracion()
        {
            try
            {
                usecase.solver.v1.ProcesarInformacion.ProcesarSincronizacionSolver();

                return Ok();
            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }

        /// <summary>
        /// Optional trailing route segments map to parameters that default to empty strings. The
        /// use case takes them in a different order than the route, with c_moneda placed after
        /// c_vendedor, so arguments must be matched by position with care.
        /// </summary>
        [Route("v1/Service/ObtenerCentroCostoDetallado/{c_empresa}/{anio}/{c_moneda}/{mes}/{mes_fin}/{c_producto?}/{c_unidad_negocio?}/{c_cliente?}/{c_vendedor?}/{c_establecimiento?}/{modulo?}/{c_caja?}")]
        [Route("api/Service/ObtenerCentroCostoDetallado/{c_empresa}/{anio}/{c_moneda}/{mes}/{mes_fin}/{c_producto?}/{c_unidad_negocio?}/{c_cliente?}/{c_vendedor?}/{c_establecimiento?}/{modulo?}/{c_caja?}")]
        [HttpPost, HttpGet]
        public IHttpActionResult ObtenerCentroCostoDetallado(string c_empresa, int anio, string c_moneda, int mes, int mes_fin, string c_producto = "", string c_unidad_negocio = "", string c_cliente = "", string c_vendedor = "", string c_establecimiento = "", string modulo = "",string c_caja = "")
        {
            try
            {

                List<usecase.solver.v1.ProcesarQuerys.UnidadNegocio> r = usecase.solver.v1.ProcesarQuerys.ProcesarCentroCostoDetallado(c_empresa, anio, c_producto, c_unidad_negocio, c_cliente, c_vendedor, c_moneda, mes, mes_fin, c_establecimiento, modulo, c_caja);


                return Ok(r);
            }
            catch (System.Exception ex)
            {
                return new ErrorResult(new ErrorResult.Error()
                {
                    message = ex.Message,
                    origin = ex.StackTrace
                }, Request);
            }
        }



        /// <summary>
        /// Copies every form field and then every query-string value into one dictionary.
        /// Dictionary.Add throws when a key appears in both sources, and a query-string value with
        /// no name gives a null key, which also throws.
        /// </summary>
        private Dictionary<string, object> GetParams()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            foreach (var item in HttpContext.Current.Request.Form.AllKeys)
            {
                parameters.Add(item, HttpContext.Current.Request.Form[item]);
            }
            foreach (var item in HttpContext.Current.Request.QueryString.AllKeys)
            {
                parameters.Add(item, HttpContext.Current.Request.QueryString[item]);
            }

            return parameters;
        }






    }
}
