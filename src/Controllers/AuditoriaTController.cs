/*
 * Exposes audit operations over HTTP, each reachable under both v1/ and api/ paths by GET or POST,
 * with every argument taken from the URL. Period validation and concept generation start as
 * background tasks and answer 200 at once, while document processing and single-document
 * validation run before responding. The report endpoint builds a PDF by calling ObtenerInforme,
 * which sends four queries in one ClientRequest, places the results by position in a dictionary
 * and renders it with ServiceFormats. No endpoint returns data from the use cases other than that
 * PDF.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.UI.WebControls;
using domain.client.Helper;
using domain.files;
using global.helper.Api;
using System.Web.Http.Cors;

namespace services.mvc.api.Controllers
{
    /// <summary>
    /// CompressApi applies to every action here, and the class-level CORS attribute allows any
    /// origin, header and method, matching the global policy set in WebApiConfig.
    /// </summary>
    [CompressApi]
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class AuditoriaTController : ApiController
    {
        /// <summary>
        /// checklist is the only optional segment, and when it is omitted it binds as null and is
        /// passed on as null.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/ValidacionPLE/{empresa}/{libro}/{anio}/{desde}/{hasta}/{checklist?}")]
        [Route("api/AuditoriaT/ValidacionPLE/{empresa}/{libro}/{anio}/{desde}/{hasta}/{checklist?}")]
        public IHttpActionResult ValidacionPLE(String empresa, String libro, String anio, String desde, String hasta,String checklist = null)
        {
            // The task is created and started but never awaited, so the request returns 200 before
            // validation finishes and the caller never sees any exception it throws.
            var task = new Task(() =>
            {
                usecase.auditoriat.v1.ValidaComprobante.ValidarPLE(empresa, libro, anio, desde, hasta, checklist);
            });
            task.Start();
            return Ok();
        }

        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/ProcesarDocumento/{empresa}/{tipo}/{proceso}")]
        [Route("api/AuditoriaT/ProcesarDocumento/{empresa}/{tipo}/{proceso}")]
        public IHttpActionResult ProcesarDocumento(String empresa, String tipo, String proceso)
        {
            // This runs synchronously, so the response is sent only after processing returns, and
            // an exception here propagates out of the action.
            usecase.archivos.v1.DocumentAccount.ProcesarDocumento(empresa,tipo,proceso);
            
            return Ok();
        }

        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/InformeDocumento/{empresa}/{tipo}/{proceso}")]
        [Route("api/AuditoriaT/InformeDocumento/{empresa}/{tipo}/{proceso}")]
        public HttpResponseMessage InformeDocumento(String empresa, String tipo, String proceso)
        {
            // The response is built by hand rather than through IHttpActionResult so that the
            // content bytes and headers can be set directly.
            var result = Request.CreateResponse(System.Net.HttpStatusCode.OK);
            FormatResult OProcess = ObtenerInforme(empresa, tipo, proceso);
            result.Content = new ByteArrayContent(OProcess.content);
            ContentDispositionHeaderValue contentDisposition;

            // TryParse fails for file names the header grammar rejects, such as unquoted names
            // containing spaces, and the header is then omitted while the PDF is still returned.
            if (ContentDispositionHeaderValue.TryParse("inline; filename=" + OProcess.nombre_archivo, out contentDisposition))
            {
                result.Content.Headers.ContentDisposition = contentDisposition;
            }
            // The content type is set to PDF unconditionally.
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            return result;
        }

        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/ValidarComprobanteSunatPorId/{empresa}/{documento}/{libro}/{detalle}")]
        [Route("api/AuditoriaT/ValidarComprobanteSunatPorId/{empresa}/{documento}/{libro}/{detalle}")]
        public IHttpActionResult ValidarComprobanteSunatPorId(String empresa, String documento, String libro, String detalle)
        {
            // Validates one document synchronously, and unlike the period variants it blocks until
            // done.
            usecase.auditoriat.v1.ValidaComprobante.ValidarPeriodoPorId(empresa, documento, libro, detalle);
            return Ok();
        }

        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/ValidarComprobanteSunatPeriodo/{empresa}/{libro}/{anio}/{mesini}/{mesfin}/{checklist?}")]
        [Route("api/AuditoriaT/ValidarComprobanteSunatPeriodo/{empresa}/{libro}/{anio}/{mesini}/{mesfin}/{checklist?}")]
        public IHttpActionResult ValidarComprobanteSunatPeriodo(String empresa, String libro, String anio, String mesini, String mesfin,String checklist = null)
        {
            // Uses the same background pattern as ValidacionPLE, so 200 is returned once the task
            // starts, not when the period validation ends.
            var task = new Task(() =>
            {
                usecase.auditoriat.v1.ValidaComprobante.ValidarPeriodo(empresa, libro, anio, mesini, mesfin, checklist);
            });
            task.Start();
            return Ok();
        }

        [HttpGet, HttpPost]
        [Route("v1/AuditoriaT/GenerarConceptosComprobante/{empresa}/{libro}/{anio}/{mesini}/{mesfin}/{checklist?}")]
        [Route("api/AuditoriaT/GenerarConceptosComprobante/{empresa}/{libro}/{anio}/{mesini}/{mesfin}/{checklist?}")]
        public IHttpActionResult GenerarConceptosComprobante(String empresa, String libro, String anio, String mesini, String mesfin, String checklist = null)
        {
            // Concept generation also runs in the background, and mesini and mesfin are passed
            // through as strings without checking.
            var task = new Task(() =>
            {
                usecase.auditoriat.v1.ValidaComprobante.GenerarConceptosComprobantes(empresa, libro, anio, mesini, mesfin, checklist);
            });
            task.Start();
            return Ok();
        }

        /// <summary>
        /// Collects the report data by sending all four petitions in s through one Execute call and
        /// then reading OResult by petition position, so OResult[i] is taken as the answer to the
        /// i-th petition.
        /// </summary>
        public FormatResult ObtenerInforme(String empresa, String tipo, String proceso)
        {
            var result = new Dictionary<String, object>();
            ClientRequest s = new ClientRequest
            {
                petitions = new List<ClientRequest.Petition>{
                        new ClientRequest.Petition
                        {
                            // The first three petitions differ only in modo (LISTADO, PROCESO and
                            // ERRORES), which feed the Listado, Proceso and Errores keys.
                            items = new List<ClientRequest.Petition.ItemPetition>
                            {
                                new ClientRequest.Petition.ItemPetition { name="script", value="gbl_obtener_json_detalles_proceso_docs" },
                                new ClientRequest.Petition.ItemPetition { name="empresa", value=empresa},
                                new ClientRequest.Petition.ItemPetition { name="tipo", value=tipo},
                                new ClientRequest.Petition.ItemPetition { name="proceso", value=proceso},
                                new ClientRequest.Petition.ItemPetition { name="modo", value="LISTADO"}
                            }
                        },
                        new ClientRequest.Petition
                        {
                            items = new List<ClientRequest.Petition.ItemPetition>
                            {
                                new ClientRequest.Petition.ItemPetition { name="script", value="gbl_obtener_json_detalles_proceso_docs" },
                                new ClientRequest.Petition.ItemPetition { name="empresa", value=empresa},
                                new ClientRequest.Petition.ItemPetition { name="tipo", value=tipo},
                                new ClientRequest.Petition.ItemPetition { name="proceso", value=proceso},
                                new ClientRequest.Petition.ItemPetition { name="modo", value="PROCESO"}
                            }
                        },
                        new ClientRequest.Petition
                        {
                            items = new List<ClientRequest.Petition.ItemPetition>
                            {
                                new ClientRequest.Petition.ItemPetition { name="script", value="gbl_obtener_json_detalles_proceso_docs" },
                                new ClientRequest.Petition.ItemPetition { name="empresa", value=empresa},
                                new ClientRequest.Petition.ItemPetition { name="tipo", value=tipo},
                                new ClientRequest.Petition.ItemPetition { name="proceso", value=proceso},
                                new ClientRequest.Petition.ItemPetition { name="modo", value="ERRORES"}
                            }
                        },
                        new ClientRequest.Petition
                        {
                            items = new List<ClientRequest.Petition.ItemPetition>
                            {
                                new ClientRequest.Petition.ItemPetition { name="script", value="gbl_obtener_json_cabecera_proceso_docs" },
                                new ClientRequest.Petition.ItemPetition { name="empresa", value=empresa},
                                new ClientRequest.Petition.ItemPetition { name="tipo", value=tipo},
                                new ClientRequest.Petition.ItemPetition { name="proceso", value=proceso}
                            }
                        }
                }
            };
            var OResult = s.Execute();

            // The header query is the fourth petition, at index 3, and only its first row is kept,
            // while the other three keep all their rows.
            result.Add("cabecera", OResult[3].rows[0]);
            result.Add("Listado", OResult[0].rows);
            result.Add("Proceso", OResult[1].rows);
            result.Add("Errores", OResult[2].rows);

            // The dictionary keys are what the format template receives, so renaming one here
            // changes what it sees; the content bytes and nombre_archivo of the result feed
            // InformeDocumento.
            var OProcess = ServiceFormats.CreateFormatPDF("formato_resumen_carga_archivos", "formato_proceso_1", result, "A4");

            return OProcess;
        }

    }
}
