/*
 * Provides two balance endpoints under v1/ and api/. Integracion deserializes the raw JSON body,
 * inserts its data and reference into balance.integracion on SRVSQL_MISC through ClientRequest,
 * and returns either the collected errors or the first returned value. ProcesarInformacionPorId
 * hands an id to the balance use case. Both endpoints turn exceptions into an ErrorResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using domain.client.Helper;
using domain.files;
using global.helper.Api;
using global.helper.Excel;
using global.helper.Format;
using System.Net.Http;

namespace services.mvc.api.Controllers
{
    public class BalanceController : ApiController
    {

        [Route("v1/Balance/Integracion")]
        [Route("api/Balance/Integracion")]
        [HttpPost, HttpGet]
        public IHttpActionResult Integracion()
        {
            try
            {
                var httpContent = Request.Content;
                // .Result blocks the request thread until the whole body has been read as a
                // string.
                var jsonContent = httpContent.ReadAsStringAsync().Result;

                // DataContractJsonSerializer does not run field initializers, so fields absent
                // from the JSON stay null rather than taking the empty-string defaults in
                // Balance.Integracion.
                var jsondeserializer = new DataContractJsonSerializer(typeof(Model.Balance.Integracion));
                MemoryStream memStreamToBeDeserialized = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));
                var oContent = (Model.Balance.Integracion)jsondeserializer.ReadObject(memStreamToBeDeserialized);

                ClientRequest s = new ClientRequest
                {
                    connectTo = "SRVSQL_MISC",
                    petitions = new List<ClientRequest.Petition>{
                         new ClientRequest.Petition
                         {
                            // ID is sent empty with a GetNextId action, FEC_CREAC gets the
                            // server's current local time, and IND_ESTADO is a fixed literal.
                            type=1,
                            table="balance.integracion",
                            items = new List<ClientRequest.Petition.ItemPetition>
                            {
                                new ClientRequest.Petition.ItemPetition { name="ID", value="", action=new ClientRequest.Petition.ItemAction { name="GetNextId"} },
                                new ClientRequest.Petition.ItemPetition { name="FEC_CREAC", value=DateTime.Now  },
                                new ClientRequest.Petition.ItemPetition { name="CONTENIDO", value=oContent.data },
                                new ClientRequest.Petition.ItemPetition { name="IND_ESTADO", value="&"  },
                                new ClientRequest.Petition.ItemPetition { name="ID_REF", value=oContent.codRef  }
                            }
                         }
                    }
                };
                List<ClientResponse> response = s.Execute();
                var errores = new List<ErrorResult.Error>();
                // Errors are read from s after Execute rather than from its return value, and any
                // error discards the response and returns every error.
                if (s.errores.Count != 0)
                {
                    foreach (var error in s.errores)
                    {
                        errores.Add(new ErrorResult.Error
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
                // On success only the first item value of the first response is returned, wrapped
                // in Format_JSON.
                return Json(new global.helper.Format.Format_JSON<object>(response[0].items[0].value));
            }

            catch (Exception e)
            {
                // Malformed JSON or an exception from Execute ends here and is returned with the
                // stack trace in origin.
                return new ErrorResult(new ErrorResult.Error { message = e.Message, origin = e.StackTrace }, Request);
            }


        }

        [Route("v1/Balance/ProcesarInformacionPorId/{id}")]
        [Route("api/Balance/ProcesarInformacionPorId/{id}")]
        [HttpPost, HttpGet]
        public IHttpActionResult ProcesarInformacionPorId(String id)
        {
            try
            {
                // Ok is sent only after the use case finishes, unlike the background endpoints in
                // AuditoriaTController.
                usecase.balance.v1.ProcesarInformacion.ProcesarInformacionPorId(id);
                return Ok();
            }
            catch (Exception e)
            {
                return new ErrorResult(new ErrorResult.Error { message = e.Message, origin = e.StackTrace }, Request);
            }
        }

    }
}
