/*
 * Holds one user record deserialized from the login API. LoginViewModel copies its values into the
 * local User table and the session User, and AddUser receives otd in its password parameter.
 */
namespace appFenravexSealCheck.Class
{
    class users
    {
        public int id { get; set; }
        public int idsupervisor { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string otd { get; set; }
        public int idrol { get; set; }
        public string nombrerol { get; set; }
        public string foto { get; set; }
        public int estado { get; set; }
        public int etapaCuenta { get; set; }
        public string location { get; set; }
        public string desclocation { get; set; }
    }
}
