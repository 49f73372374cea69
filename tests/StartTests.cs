/*
 * Checks that starting the app creates its SQLite database in the session's data folder and prints
 * the login page with its email entry and Ingresar button.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void App_opens_its_database_and_shows_the_login_page()
        {
            using var session = new AppSession();
            Assert.Contains("== LoginPage ==", session.Started);
            Assert.Contains("entry txtMail", session.Started);
            Assert.Contains("button \"Ingresar\"", session.Started);
            Assert.True(File.Exists(Path.Combine(session.AppData, "appFenravexSealCheck.db3")));
        }
    }
}
