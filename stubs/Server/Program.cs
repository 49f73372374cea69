// Starts the SEALCHECK server replacement: dotnet run --project stubs/Server -- [port] [photo folder]
using SealCheck;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var server = new SealCheckServer(port, args.Length > 1 ? args[1] : "uploads");
Console.WriteLine("SEALCHECK server replacement on http://127.0.0.1:" + port);
server.Web.WaitForShutdown();
