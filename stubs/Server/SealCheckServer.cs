// Replacement for the SEALCHECK server, which can't be had here: its two endpoints under /SEALCHECK/api/, worked out
// from the app's callers. Users come from users.json beside it; captures, sign-ins and reports are kept while it
// runs, and uploaded photos are saved to a folder. It listens on 127.0.0.1 only.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SealCheck
{
    public class StoredCapture
    {
        public int IdUser { get; set; }
        public int IdSupervisor { get; set; }
        public string PrimaryNumber { get; set; }
        public string ReplacedPrimaryNumber { get; set; }
        public string ContainerNumber { get; set; }
        public string Remarks { get; set; }
        public string FotoSello { get; set; }
        public string Location { get; set; }
        public string DescLocation { get; set; }
        public string Fecha { get; set; }
        public int FlagEnviado { get; set; } = 1;
        public string Foto1 { get; set; }
        public string Foto2 { get; set; }
        public string Foto3 { get; set; }
        public int IsVisible { get; set; } = 1;
    }

    public record SignIn(int IdUser, string Location, string Fecha);

    public record Report(int IdUser, string Seal, string Container, string CheckedContainer, string Remarks, string Type, List<string> Files);

    public class SealCheckServer
    {
        static readonly JsonSerializerOptions AsWritten = new JsonSerializerOptions { PropertyNamingPolicy = null };
        readonly string folder;

        public List<JsonObject> Users { get; } = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json"))).AsArray().Select(u => u.AsObject()).ToList();
        public List<SignIn> SignIns { get; } = new List<SignIn>();
        public List<StoredCapture> Captures { get; } = new List<StoredCapture>();
        public List<Report> Reports { get; } = new List<Report>();
        public WebApplication Web { get; }

        /// <summary>Starts listening on 127.0.0.1 at the port; uploaded photos go to the folder.</summary>
        public SealCheckServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            Web = builder.Build();
            Web.MapGet("/SEALCHECK/api/LogInOutAPI.php", LogInOut);
            Web.MapMethods("/SEALCHECK/api/CaptureAPI.php", new[] { "GET", "POST" }, CaptureApi);
            Web.Start();
        }

        IResult LogInOut(HttpRequest request)
        {
            string Query(string key) => request.Query[key].ToString();
            JsonObject User(string field, string value) =>
                Users.FirstOrDefault(u => string.Equals(u[field]?.ToString(), value, StringComparison.OrdinalIgnoreCase));
            switch (Query("op"))
            {
                case "0":
                    return Results.Text("OK");
                case "1":
                    return Results.Json(Users.Where(u => (Query("e") == "" || string.Equals((string)u["email"], Query("e"), StringComparison.OrdinalIgnoreCase))
                                                      && (Query("p") == "" || (string)u["otd"] == Query("p"))));
                case "11":
                    var user = User("id", Query("i"));
                    SignIns.Add(new SignIn(int.Parse(Query("i")), Query("l"), Query("f")));
                    Console.WriteLine("(server) sign-in of user " + Query("i") + " at " + Query("l") + ", " + Query("f"));
                    return Results.Json(user == null ? new JsonObject[0] : new[] { user });
                case "12":
                    var owner = User("email", Query("m"));
                    if (owner == null)
                    {
                        return Results.Json(new JsonObject[0]);
                    }
                    Console.WriteLine("(server) password reset mail sent to " + Query("m"));
                    return Results.Json(new[] { owner });
            }
            return Results.BadRequest();
        }

        async Task<IResult> CaptureApi(HttpRequest request)
        {
            if (!request.HasFormContentType)
            {
                return request.Query["op"] == "0" ? Results.Text("OK") : Results.BadRequest();
            }
            var form = await request.ReadFormAsync();
            string Field(string key) => form[key].ToString();
            string Save(string key)
            {
                var file = form.Files[key];
                if (file == null)
                {
                    return null;
                }
                string name = Path.GetFileName(file.FileName.Trim('"'));
                using (var target = File.Create(Path.Combine(folder, name)))
                {
                    file.CopyTo(target);
                }
                return "uploads/" + name;
            }
            switch (Field("op"))
            {
                case "1":
                    Captures.Add(new StoredCapture
                    {
                        IdUser = int.Parse(Field("i")),
                        IdSupervisor = form.ContainsKey("ic") ? int.Parse(Field("ic")) : 0,
                        PrimaryNumber = Field("p"),
                        ReplacedPrimaryNumber = form.ContainsKey("r") ? Field("r") : null,
                        ContainerNumber = Field("j"),
                        Remarks = Field("u"),
                        Location = Field("l"),
                        DescLocation = Field("a"),
                        Fecha = Field("d"),
                        FotoSello = Save("scanimage"),
                        Foto1 = Save("foto1"),
                        Foto2 = Save("foto2"),
                        Foto3 = Save("foto3")
                    });
                    return Results.Text("OK");
                case "2":
                    bool reported = Reports.Any(r => r.Seal == Field("p") && r.Type == "x");
                    return Results.Json(Captures.Where(c => c.PrimaryNumber == Field("p")).Select(c =>
                    {
                        var copy = JsonSerializer.SerializeToNode(c, AsWritten).AsObject();
                        copy["Remarks"] = c.Remarks + (reported ? " REPORTADO" : "");
                        return copy;
                    }));
                case "3":
                    var files = new[] { Save("fotoSello"), Save("fotoNovedad") }.Where(f => f != null).ToList();
                    Reports.Add(new Report(int.Parse(Field("i")), Field("p"), Field("j"), Field("js"), Field("u"), Field("w"), files));
                    return Results.Text(Field("w") == "CLOSE" ? Validate(Field("js")) : "OK");
            }
            return Results.BadRequest();
        }

        /// <summary>The container is verified when each seal captured on it has an OK report.</summary>
        string Validate(string container)
        {
            var missing = Captures.Where(c => c.ContainerNumber == container).Select(c => c.PrimaryNumber).Distinct()
                .Where(seal => !Reports.Any(r => r.Type == "OK" && r.Seal == seal && r.CheckedContainer == container)).ToList();
            return missing.Count > 0
                ? "ERROR: sellos sin verificar en el contenedor " + container + ": " + string.Join(", ", missing)
                : "Contenedor " + container + " verificado: todos sus sellos coinciden.";
        }
    }
}
