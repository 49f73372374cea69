using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using appFenravexSealCheck.Models;
using PhoneStandIn;
using SealCheck;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The app started in the phone stand-in, with its own data folder, against a server replacement of its own on a
    /// free loopback port.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        readonly string folder = Directory.CreateTempSubdirectory("sealcheck-test").FullName;
        readonly int port;

        public AppSession()
        {
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("SEALCHECK_SERVER", "http://127.0.0.1:" + port);
            Server = new SealCheckServer(port, Uploads);
            Phone = new Phone();
            Phone.Start();
            Started = output.ToString();
        }

        public Phone Phone { get; }
        public SealCheckServer Server { get; private set; }
        public string Started { get; }
        public string Uploads => Path.Combine(folder, "uploads");
        public string AppData => Path.Combine(folder, "appFenravexSealCheck");

        /// <summary>Types the lines into the phone and returns what it printed meanwhile.</summary>
        public string Type(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            foreach (var line in lines)
            {
                Phone.Input(line);
            }
            return output.ToString();
        }

        /// <summary>Signs in as a user of the server's data file and answers the welcome and the first sync.</summary>
        public string SignIn(string email, string password) =>
            Type("type txtMail " + email, "type txtPassword " + password, "tap Ingresar", "Continuar", "Ok");

        /// <summary>A capture kept offline, with its seal photo, as CapturaPage keeps it.</summary>
        public Capture AddCapture(int user, string seal, string container, int sent = 0)
        {
            string photo = Path.Combine(AppData, seal + ".jpg");
            File.WriteAllBytes(photo, new byte[] { 1, 2, 3 });
            var capture = new Capture
            {
                IdUser = user, PrimaryNumber = seal, ContainerNumber = container, Remarks = "N/A", FotoSello = photo,
                Location = "No GPS", DescLocation = "", Fecha = DateTime.Now.AddMinutes(-CaptureRepository.Instancia.GetAllCaptures(user).Count - 1),
                FlagEnviado = sent, IsVisible = 1
            };
            CaptureRepository.Instancia.AddCaptureObj(capture);
            return capture;
        }

        /// <summary>The number that a listing gives the first line holding the text.</summary>
        public static string NumberOf(string listing, string text) =>
            listing.Split('\n').First(line => line.Contains(text)).Trim().Split(' ')[0];

        public void StopServer()
        {
            // Stopped off the phone's UI thread, which is not running while the test waits.
            Task.Run(() => Server.Web.StopAsync()).Wait();
            Server = null;
        }

        public void Dispose()
        {
            Phone.Dispose();
            Server?.Web.StopAsync().Wait();
            Console.SetOut(console);
        }
    }
}
