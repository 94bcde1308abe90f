/*
 * Sets up console logging and registers the SignalR hub. Its JSON protocol writes enums with a
 * lower-case first letter, and the hub is served at /xfahub.
 */
using CaldaTra.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

Log.Logger = new LoggerConfiguration()
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseSerilog();
// A whole PDF arrives in one OpenDocument call, as a base64 data URL.
builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 256L * 1024 * 1024)
    .AddNewtonsoftJsonProtocol(options => options.PayloadSerializerSettings.Converters.Add(new LowerCaseFirstLetterEnumConverter()));
// A single XfaDocumentService instance is registered under both its own type and the interface, so
// every connection reaches the same object and its documents.
builder.Services.AddSingleton<XfaDocumentService>();
builder.Services.AddSingleton<IDocumentService>(services => services.GetRequiredService<XfaDocumentService>());

var app = builder.Build();
app.MapHub<XfaHub>("/xfahub");
app.Run();
