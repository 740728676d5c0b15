/*
 * Holds the result of one petition: query rows as case-insensitive column dictionaries, a row or
 * affected count, the petition's own items (so generated ids come back) and the errors it raised.
 */
using System.Collections.Generic;

namespace domain.client.Helper
{
    public class ClientResponse
    {
        public List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        public int rowsCount;
        public List<ClientRequest.Petition.ItemPetition> items = new List<ClientRequest.Petition.ItemPetition>();
        public List<ErrorClientResponse> errors = new List<ErrorClientResponse>();

        public class ErrorClientResponse : global.helper.Api.ErrorResult.Error
        {
        }
    }
}
