/*
 * Builds the engine's web host with localized resources, dynamic API controllers, SignalR hubs and
 * two background workers, TaskWork and TranslationWork, then serves requests.
 */
using Engine.Application.Taskmgr;
using Furion.DynamicApiController;
using Furion.InstantMessaging;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddLocalization(options => options.ResourcesPath = "Resources");
builder.Services.AddDynamicApiControllers();
builder.Services.AddSignalR();
builder.Services.AddHostedService<TaskWork>();
builder.Services.AddHostedService<TranslationWork>();

var app = builder.Build();
// Requests may choose en-US or zh-CN; any other culture falls back to en-US.
app.UseRequestLocalization(options => options.SetDefaultCulture("en-US")
    .AddSupportedCultures("en-US", "zh-CN").AddSupportedUICultures("en-US", "zh-CN"));
app.MapDynamicApiControllers();
app.MapHubs();
app.Run();
