/*
 * Checks the login page: the order of its field checks, online sign-in against the server
 * replacement, offline sign-in from the user record a previous online sign-in left in the app
 * database, and the forgotten-password request. OfflineAfterSignIn prepares the offline cases by
 * signing in, leaving and stopping the server, so the app can only decide from what it stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using appFenravexSealCheck.Models;
using SQLite;
using Xunit;

namespace Tests
{
    public class SignInTests
    {
        [Fact]
        public void Ingresar_asks_for_the_email_then_the_password()
        {
            using var session = new AppSession();
            // The email is checked before the password, and each check stops the sign-in with its
            // own alert.
            Assert.Contains("[alert] Error: Debe ingresar un email.", session.Type("tap Ingresar"));
            Assert.Contains("[alert] Error: Debe ingresar su clave.", session.Type("Aceptar", "type txtMail carla@sealcheck.test", "tap Ingresar"));
        }

        [Fact]
        public void Online_sign_in_keeps_the_user_records_the_sign_in_and_opens_the_options_page()
        {
            using var session = new AppSession();
            string output = session.SignIn("carla@sealcheck.test", "sello2026");
            Assert.Contains("[alert] Bienvenido: Carla Rivas", output);
            Assert.Contains("lblNombreUser: Carla Rivas", output);
            Assert.Contains("lblNombreRol: Inspector", output);
            Assert.Equal("Carla Rivas", UserRepsitory.Instancia.GetLastLoginUser("carla@sealcheck.test", "sello2026").Username);
            Assert.Equal(7, Assert.Single(session.Server.SignIns).IdUser);
            using (var db = new SQLiteConnection(Path.Combine(session.AppData, "appFenravexSealCheck.db3")))
            {
                // The Otd column of the stored user does not hold the password as typed.
                Assert.NotEqual("sello2026", db.ExecuteScalar<string>("SELECT Otd FROM user"));
            }
        }

        [Fact]
        public void Online_sign_in_with_a_wrong_password_is_refused()
        {
            using var session = new AppSession();
            string output = session.Type("type txtMail carla@sealcheck.test", "type txtPassword otra", "tap Ingresar");
            Assert.Contains("[alert] Incorrecto: Datos errados.", output);
            // A refused password leaves the server with no recorded sign-in.
            Assert.Empty(session.Server.SignIns);
        }

        /// <summary>Carla signed in online, left, and the server stopped answering.</summary>
        static AppSession OfflineAfterSignIn()
        {
            var session = new AppSession();
            session.SignIn("carla@sealcheck.test", "sello2026");
            session.Type("tap Salir", "Si");
            session.StopServer();
            return session;
        }

        [Fact]
        public void Offline_the_last_sign_in_of_the_day_opens_the_options_page()
        {
            using var session = OfflineAfterSignIn();
            // Offline, the app first reports no internet, then welcomes the stored user and warns
            // about the missing connection before opening OptionsPage.
            string output = session.Type("tap Ingresar", "Ok", "Continuar");
            Assert.Contains("[alert] Sin internet", output);
            Assert.Contains("[alert] Bienvenido: Carla Rivas", output);
            Assert.Contains("[alert] Sin conexión", output);
            Assert.Contains("== OptionsPage ==", output);
        }

        [Fact]
        public void Offline_unknown_data_or_a_sign_in_older_than_a_day_is_refused()
        {
            using var session = OfflineAfterSignIn();
            // A password that matches no stored sign-in is refused offline.
            Assert.Contains("No se pudo comprobar su último acceso", session.Type("type txtPassword otra", "tap Ingresar", "Ok"));

            using (var db = new SQLiteConnection(Path.Combine(session.AppData, "appFenravexSealCheck.db3")))
            {
                // Moving the stored sign-in back two days puts it beyond the one day that offline
                // sign-in accepts.
                db.Execute("UPDATE user SET Fecha = ?", DateTime.Now.AddDays(-2));
            }
            string output = session.Type("Ok", "type txtPassword sello2026", "tap Ingresar", "Ok");
            Assert.Contains("[alert] Lo sentimos!: El último acceso verificado expiró", output);
            Assert.DoesNotContain("OptionsPage", output);
        }

        [Fact]
        public void Forgot_password_sends_the_reset_mail_of_a_known_address_only()
        {
            using var session = new AppSession();
            Assert.Contains("[alert] Error: Debe ingresar su email", session.Type("tap ¿Olvidó su password?"));
            Assert.Contains("[alert] Revice su buzón de correo", session.Type("Aceptar", "type txtMail mario@sealcheck.test", "tap ¿Olvidó su password?"));
            Assert.Contains("[alert] Proceso denegado", session.Type("Ok", "type txtMail nadie@sealcheck.test", "tap ¿Olvidó su password?"));
            // A user entry whose id is text makes the reset fail with a communication alert, and
            // the typed email stays in its entry.
            session.Server.Users.Add(JsonNode.Parse("{ \"id\": \"siete\", \"email\": \"raro@sealcheck.test\" }").AsObject());
            Assert.Contains("[alert] Fallo de comunicación", session.Type("Ok", "type txtMail raro@sealcheck.test", "tap ¿Olvidó su password?"));
            Assert.Contains("entry txtMail: \"raro@sealcheck.test\"\n", session.Type("Ok", "list"));
            session.StopServer();
            // With the server stopped, the request reports no connection.
            Assert.Contains("[alert] No hay conexión", session.Type("Ok", "tap ¿Olvidó su password?"));
        }
    }
}
