/*
 * Calls the login web API and deserializes its JSON replies into users records. op=0 checks the
 * connection, op=1 returns users (filtered by e and p when they are given), op=11 records a
 * login's location and time, and op=12 asks the server to send a key to an email address.
 * LoginViewModel calls these in order: the connection check, then GetUsuarioLogin, then
 * SetUsuarioLoginServer. The list methods return null on failure, except GetUsuarios, which
 * returns an empty sequence.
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
    class userManager
    {
        const string URL = "https://www.sealservice.example/SEALCHECK/api/LogInOutAPI.php";

        /// <summary>
        /// Makes a new client per call with JSON and keep-alive headers; callers dispose it with
        /// using.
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
        /// Makes up to four op=0 attempts. Here Contador is raised after a failed request, so the
        /// values 0 to 3 each send one request. The body of the first success is returned, and any
        /// exception gives "ERROR" at once.
        /// </summary>
        public async Task<string> VerificaConexionServer()
        {
            using var client = GetCliente();
            int Contador = 0;

            try
            {
                while (Contador <= 3)
                {
                    var response = await client.GetAsync(Helpers.ServerSetting.Address(URL + "?op=0"));
                    if (response.IsSuccessStatusCode)
                    {
                        Contador = 4;
                        return await response.Content.ReadAsStringAsync();
                    }
                    Contador++;
                }
                return "ERROR";
            }
            catch (Exception)
            {
                return "ERROR";
            }

        }

        /// <summary>
        /// Calls op=1 with no credentials and returns an empty sequence on a non-success status.
        /// </summary>
        public async Task<IEnumerable<users>> GetUsuarios()
        {

            using var client = GetCliente();
            var response = await client.GetAsync(Helpers.ServerSetting.Address(URL + "?op=1"));
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<IEnumerable<users>>(await response.Content.ReadAsStringAsync());
            }
            return Enumerable.Empty<users>();
        }

        /// <summary>
        /// Email and password are URL-escaped, and a null becomes "". Exceptions are swallowed, so
        /// both a transport failure and a non-success status return null. LoginViewModel treats
        /// null or an empty list as a rejected login.
        /// </summary>
        public async Task<IList<users>> GetUsuarioLogin(string email, string clave)
        {
            using var client = GetCliente();
            try
            {
                var response = await client.GetAsync(Helpers.ServerSetting.Address(URL + "?op=1" + "&e=" + Uri.EscapeDataString(email ?? "") + "&p=" + Uri.EscapeDataString(clave ?? "")));
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<IList<users>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {

            }
            return null;

        }

        /// <summary>
        /// Reports a login with op=11: the user id, the location text and the time in yyyy-MM-dd
        /// HH:mm:ss format. It returns null on a non-success status, and exceptions reach the
        /// caller.
        /// </summary>
        public async Task<IList<users>> SetUsuarioLoginServer(int IdUser, string location, DateTime fecha)
        {
            
            using var client = GetCliente();
            string URLGoTo = Helpers.ServerSetting.Address(URL + "?op=11" + "&i=" + IdUser.ToString() + "&l=" + location + "&f=" + fecha.ToString("yyyy-MM-dd HH:mm:ss"));
            var response = await client.GetAsync(URLGoTo);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<IList<users>>(await response.Content.ReadAsStringAsync());
            }
            return null;

        }

        /// <summary>
        /// Requests the email key with op=12. It returns null on a non-success status; the caller
        /// reports success only when the list has at least one entry.
        /// </summary>
        public async Task<IList<users>> SendUsuarioEmailKey(string mail)
        {

            using var client = GetCliente();
            string URLGoTo = Helpers.ServerSetting.Address(URL + "?op=12" + "&m=" + mail);
            var response = await client.GetAsync(URLGoTo);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<IList<users>>(await response.Content.ReadAsStringAsync());
            }
            return null;

        }

    }
}
