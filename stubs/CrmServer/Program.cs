// Replacement for the CRM's API server: serves every URL that ApiConnector builds, on 127.0.0.1.
// Usage: dotnet run --project stubs/CrmServer -- PORT [SEED_FILE] [UPLOAD_FOLDER]
using System;
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var seed = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppContext.BaseDirectory, "seed.json");
var uploads = args.Length > 2 ? args[2] : System.IO.Path.Combine(Environment.CurrentDirectory, "uploads");
var server = CrmServer.Server.Build(port, seed, uploads);
Console.WriteLine($"CRM server on http://127.0.0.1:{port}");
server.App.Run();
