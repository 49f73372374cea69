using System;
using appFenravexSealCheck.Models;
using SQLite;
using System.IO;
using Xunit;

namespace Tests
{
    public class SignInTests
    {
        [Fact]
        public void Ingresar_asks_for_the_email_then_the_password()
        {
            using var session = new AppSession();
            Assert.Contains("[alert] Error: Debe ingresar un email.", session.Type("tap Ingresar"));
            Assert.Contains("[alert] Error: Debe ingresar su clave.", session.Type("Aceptar", "type txtMail carla@sealcheck.test", "tap Ingresar"));
        }
    }
}
