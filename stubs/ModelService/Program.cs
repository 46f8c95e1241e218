// Stand-in for the outside servers the add-in talks to (the model services, web search, the upload
// endpoint and the update check), started by hand with `dotnet run --project stubs/ModelService --
// 5080` or by the tests in-process. Replies are computed from each request; nothing is canned.
using InventorKI.StandIns;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var app = ModelServiceStandIn.Start(port);
Console.WriteLine($"Stand-in listening on {ModelServiceStandIn.BaseAddress(port)}");
app.WaitForShutdown();
