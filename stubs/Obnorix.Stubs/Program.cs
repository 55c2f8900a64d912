// Stand-ins for the two programs the student app needs and this repo does not hold: the school server
// (HTTP API on --urls, default http://127.0.0.1:5080) and the lock service (named pipe). Not the real ones.
using System.Text.Json;
using Obnorix.Stubs;

var builder = WebApplication.CreateBuilder(args);
var url = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0].TrimEnd('/');
builder.WebHost.UseUrls(url);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// Request bodies are read as ObnorixJson.Options reads them: snake_case.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

var app = builder.Build();
new SchoolServer(SchoolData.Load(Path.Combine(AppContext.BaseDirectory, "school.json")), url).Map(app);
var lockService = new LockService(url + "/api/");
_ = Task.Run(() => lockService.RunAsync(app.Lifetime.ApplicationStopping));
Console.WriteLine($"school server stand-in: {url}/api/");
app.Run();
