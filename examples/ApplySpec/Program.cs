// Applies a v1 strategy spec file to the database the way the MCP server does, prints the result
// and, when it is ok, exports the new strategy again.
// Usage: dotnet run --project examples/ApplySpec -- <spec.json> ["user message"]
// The connection string comes from BBT_DB_CONNECTION.
using System.Text.Json;
using BBT_McpServer.Services;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Microsoft.Extensions.Logging.Abstractions;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine($"spec file not found: {(args.Length > 0 ? args[0] : "(none given)")}; usage: ApplySpec <spec.json> [\"user message\"]");
    return 2;
}

var connectionString = Environment.GetEnvironmentVariable("BBT_DB_CONNECTION");
if (string.IsNullOrWhiteSpace(connectionString))
{
    Console.Error.WriteLine("BBT_DB_CONNECTION is not set, e.g. Host=localhost;Username=bbt;Password=bbt;Database=bbt");
    return 2;
}

var db = new BBT_DatabaseService(connectionString, NullLogger<BBT_DatabaseService>.Instance);
var applyService = new BBT_StrategySpecApplyService(db, new BBT_StrategySpecPreflightValidator(), new BBT_StrategySpecParser(),
    NullLogger<BBT_StrategySpecApplyService>.Instance);
var exportService = new BBT_StrategySpecExportService(db, NullLogger<BBT_StrategySpecExportService>.Instance);

var result = await applyService.ApplyJsonAsync(File.ReadAllText(args[0]), args.Length > 1 ? args[1] : null);
Console.WriteLine(result);

using var doc = JsonDocument.Parse(result);
if (!doc.RootElement.GetProperty("ok").GetBoolean())
{
    return 1;
}

Console.WriteLine(await exportService.ExportAsync(doc.RootElement.GetProperty("created").GetProperty("strategy_id").GetInt64()));
return 0;
