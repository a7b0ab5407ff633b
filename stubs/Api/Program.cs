// Stand-in for the SyreLia REST API, written from the client's calls (the rules of shared/api-contract.md).
// Start: dotnet run --project stubs/Api   (listens on appsettings "Urls", default http://127.0.0.1:5080;
// override with --urls or ASPNETCORE_URLS). Client: API=http://127.0.0.1:5080/
using SyreLiaApi;

var builder = WebApplication.CreateBuilder(args);
// appsettings.json "Urls" would otherwise outrank ASPNETCORE_URLS; re-add env and command line on top.
builder.Configuration.AddEnvironmentVariables("ASPNETCORE_").AddCommandLine(args);
builder.Services.AddSingleton<Store>();
// System.Text.Json web defaults (camelCase, case-insensitive); enums stay integers (no string converter).
builder.Services.ConfigureHttpJsonOptions(_ => { });

var app = builder.Build();
app.UseBearerAuth();

app.MapAuth();
app.MapEmployees();
app.MapUnits();
app.MapClients();
app.MapResetCodes();

app.MapProducts();
app.MapUnitStock();
app.MapSales();
app.MapReports();
app.MapCashRegisters();
app.MapPaySlips();
app.MapMovements();
app.MapAnalytics();

app.Run();
