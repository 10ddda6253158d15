// STAND-IN for the Alritia service: starts it on 127.0.0.1 until Ctrl+C.
//   dotnet run --project stubs/AlritiaService -- [--port 5080] [--keys k1,k2] [--no-credit-keys k3]
//       [--manifest "$PWD/002_AlritiaGamesStardew/alritia-manifest.json"] [--think-ms 0]
using AlritiaService;

var settings = new ServiceSettings { Port = 5080, OwnKeys = new[] { "sk-local-test" } };
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--port": settings.Port = int.Parse(value); break;
        case "--keys": settings.OwnKeys = value.Split(',', StringSplitOptions.RemoveEmptyEntries); break;
        case "--no-credit-keys": settings.KeysWithoutCredit = value.Split(',', StringSplitOptions.RemoveEmptyEntries); break;
        case "--manifest":
            // `dotnet run` starts in the project's folder: give the file's full path.
            if (!File.Exists(value)) { Console.Error.WriteLine("no manifest file at " + Path.GetFullPath(value)); return 2; }
            settings.ManifestFile = value;
            break;
        case "--think-ms": settings.ThinkMilliseconds = int.Parse(value); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
await using var service = await Service.StartAsync(settings);
Console.WriteLine("Alritia stand-in on " + service.Url + " (own keys: " + string.Join(", ", settings.OwnKeys)
    + "; own-key endpoint " + service.Url + "/v1). Ctrl+C stops it.");
await service.WaitForShutdownAsync();
return 0;
