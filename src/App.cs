/*
 * Initializes both repositories with one database file in the app data folder, then shows the
 * login page inside a navigation page.
 */
using System.IO;
using appFenravexSealCheck.Models;
using appFenravexSealCheck.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace appFenravexSealCheck
{
    public class App : Application
    {
        public App()
        {
            string dbPath = Path.Combine(FileSystem.AppDataDirectory, "appFenravexSealCheck.db3");
            UserRepsitory.Inicializador(dbPath);
            CaptureRepository.Inicializador(dbPath);
            MainPage = new NavigationPage(new LoginPage());
        }
    }
}
