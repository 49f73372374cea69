/*
 * Calls the capture web API over HTTP and turns its JSON replies into Capture objects. Each method
 * makes its own HttpClient, passes the address through Helpers.ServerSetting.Address, and picks
 * the server operation with an op value: 0 checks the connection, 1 looks up a capture, and 2
 * posts a seal reading as a multipart form. The methods fail in different ways:
 * VerificaConexionServer returns "ERROR", GetSelloInfo wraps any exception in one with a Spanish
 * message, and the two lookups return an empty sequence on a non-success status but let exceptions
 * through.
 */
using appFenravexSealCheck.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace appFenravexSealCheck.Class
{
    class CaptureManager
    {
        /// <summary>
        /// Base endpoint shared by every method; the op value in the query string or form picks the
        /// server operation.
        /// </summary>
        const string URL = "https://www.sealservice.example/SEALCHECK/api/CaptureAPI.php";

        /// <summary>
        /// Builds a new client per call with a JSON Accept header and keep-alive headers; each
        /// caller disposes it through its using declaration.
        /// </summary>
        private HttpClient GetCliente()
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
            client.DefaultRequestHeaders.Add("Keep-Alive", "timeout=600");

            return client;
        }

        /// <summary>
        /// Sends up to four op=0 GETs: Contador is checked at 0, 1, 2 and 3 and raised before each
        /// request, so the fifth check (4) ends the loop. The body of the first success is
        /// returned; an exception ends the retries at once and gives "ERROR".
        /// </summary>
        public async Task<string> VerificaConexionServer()
        {
            using var client = GetCliente();
            int Contador = 0;

            try
            {
                while (Contador <= 3)
                {
                    Contador++;
                    var response = await client.GetAsync(Helpers.ServerSetting.Address(URL + "?op=0"));
                    if (response.IsSuccessStatusCode)
                    {
                        Contador = 4;
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                return "ERROR";
            }
            catch (Exception)
            {
                return "ERROR";
            }

        }

        public async Task<IEnumerable<Capture>> GetSelloInfo(string CodSello, User actualUser)
        {

            try
            {

                // The form carries op=2, the user and supervisor ids, the seal code, the user's
                // location fields and a local timestamp formatted yyyy-MM-dd HH:mm:ss.
                MultipartFormDataContent form = new MultipartFormDataContent
                {
                    { new StringContent("2"), "op" },
                    { new StringContent(actualUser.Id.ToString()), "i" },
                    { new StringContent(actualUser.Idsupervisor.ToString()), "ic" },
                    { new StringContent(CodSello), "p" },
                    { new StringContent(actualUser.DescLocation.ToString()), "a" },
                    { new StringContent(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), "d" },
                    { new StringContent(actualUser.Location.ToString()), "l" }
                };

                // A null Remarks is sent as an empty "u" field, so the server always gets that
                // field.
                if (!(actualUser.Remarks == null))
                {
                    form.Add(new StringContent(actualUser.Remarks), "u");
                }
                else
                {
                    form.Add(new StringContent(""), "u");
                }

                using HttpClient client = new HttpClient();
                // This client is built directly, so it has none of the headers GetCliente adds.
                string urlSite = Helpers.ServerSetting.Address(URL);
                var response = await client.PostAsync(urlSite, form);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<IEnumerable<Capture>>(await response.Content.ReadAsStringAsync());
                }
                // A non-success status gives an empty sequence rather than an error.
                return Enumerable.Empty<Capture>();

            }
            catch (Exception ex)
            {
                // Every failure in the block ends up here, including a null Location or
                // DescLocation reaching ToString; the caller receives one Exception with the
                // Spanish text and the original as its inner exception.
                string sms = "Problema de comunicación con el servidor [" + ex.Message + "]. Intente verificar más luego";
                throw new Exception(sms, ex);
            }
        }

        /// <summary>
        /// Looks up captures with op=1, the seal code in cs and the client code in cc. There is no
        /// try, so network and JSON exceptions reach the caller.
        /// </summary>
        public async Task<IEnumerable<Capture>> GetCapturaInfo(string CodSello, int CodCliente)
        {
            using var client = GetCliente();
            var response = await client.GetAsync(Helpers.ServerSetting.Address(URL + "?op=1" + "&cs=" + CodSello + "&cc=" + CodCliente.ToString()));
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<IEnumerable<Capture>>(await response.Content.ReadAsStringAsync());
            }
            return Enumerable.Empty<Capture>();
        }

        /// <summary>
        /// Sends a plain GET to the base address with no query string and deserializes whatever
        /// list comes back.
        /// </summary>
        public async Task<IEnumerable<Capture>> LoadCapturaInfo(Capture objCaptura)
        {
            using var client = GetCliente();
            var response = await client.GetAsync(Helpers.ServerSetting.Address(URL));
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<IEnumerable<Capture>>(await response.Content.ReadAsStringAsync());
            }
            return Enumerable.Empty<Capture>();
        }

    }
}
