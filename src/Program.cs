/*
 * Starts the whole server. It parses the start options and fixes the working and data folders
 * first, so the later setup can read them. It then configures NLog, Kestrel, MVC with Newtonsoft
 * JSON, SignalR, Swagger, the singleton services and in-memory Hangfire. After building the
 * pipeline it registers the recurring jobs, runs the host, and finally exits the process. Other
 * code reads the static Program properties, which are set here before anything resolves services.
 */
using Alessandria;
using Alessandria.ContractResolvers;
using Alessandria.Filters;
using Alessandria.Helpers;
using Alessandria.Middlewares;
using Alessandria.Models;
using Alessandria.Models.Context;
using Alessandria.Services;
using Alessandria.Services.Libraries;
using Alessandria.Services.MetadataProviders;
using Hangfire;
using Hangfire.Console;
using NLog;
using NLog.Web;

// Parsed before the builder exists, because the port bound below comes from these options.
Program.StartOptions = StartOptions.Parse(args);
// Resources and appsettings.json are read relative to the working directory, as when run as a service.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

var builder = WebApplication.CreateBuilder(args);

Program.Configuration = builder.Configuration;
// The working directory is already the base directory, so a relative DataPath such as "library"
// resolves to the library folder under the base directory.
Program.DataPath = Path.GetFullPath(builder.Configuration["DataPath"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
Directory.CreateDirectory(Program.DataPath);
Program.ConfigFilePhysicalFileName = Path.Combine(Program.DataPath, "configuration.json");

// The custom target is registered before the configuration loads, so the appsettings NLog section
// can refer to the "Axiom" target type.
LogManager.Setup()
    .SetupExtensions(e => e.RegisterTarget<AxiomTarget>("Axiom"))
    .LoadConfigurationFromAppSettings();
// With the default providers removed, log output goes only through NLog.
builder.Logging.ClearProviders();
builder.Host.UseNLog();

builder.WebHost.UseUrls($"http://*:{Program.StartOptions.Port}");
// Lets request and response bodies be read and written synchronously, which Kestrel otherwise
// rejects with an exception.
builder.WebHost.ConfigureKestrel(o => o.AllowSynchronousIO = true);

builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers(o => o.Filters.Add<HttpExceptionFilter>())
    .AddControllersAsServices()
    .AddNewtonsoftJson(o =>
    {
        o.SerializerSettings.ContractResolver = new ResponseSerializationContractResolver();
        // Cyclic object references are skipped rather than making serialization throw.
        o.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
        o.SerializerSettings.Converters.Add(new JsonElementConverter());
    });
builder.Services.AddSignalR();
builder.Services.AddSwaggerGen(c => c.DocumentFilter<CustomModelDocumentFilter<WebSocketHub.WellKnownEvents>>());

// The section is bound once into a new object; without the section a default config is used.
builder.Services.AddSingleton(builder.Configuration.GetSection(nameof(AlessandriaConfig)).Get<AlessandriaConfig>() ?? new AlessandriaConfig());
builder.Services.AddSingleton<ConfigurationService>();
builder.Services.AddSingleton<Context>();
builder.Services.AddSingleton<ProfileService>();
builder.Services.AddSingleton<MessageService>();
builder.Services.AddSingleton<NotesService>();
builder.Services.AddSingleton<MediaConversionService>();
builder.Services.AddSingleton<UpdaterService>();
builder.Services.AddSingleton<WebSocketHub>();
builder.Services.AddSingleton<ComicVineService>();
builder.Services.AddSingleton<TMDBService>();
builder.Services.AddSingleton<GeniusLyricsService>();
builder.Services.AddSingleton<OpenLibraryService>();
builder.Services.AddSingleton<IsbnService>();
builder.Services.AddSingleton<GetComicsService>();
builder.Services.AddSingleton<BookLibrary>();
builder.Services.AddSingleton<ComicLibrary>();
builder.Services.AddSingleton<MovieLibrary>();
builder.Services.AddSingleton<MusicLibrary>();
builder.Services.AddSingleton<ShowLibrary>();
builder.Services.AddSingleton<Librarian>();

// The activator lets Hangfire build job classes such as Librarian from this service provider.
// In-memory storage loses all jobs on restart, which is why the recurring jobs are registered
// again at every start.
builder.Services.AddHangfire((sp, c) => c
    .UseActivator(new HangfireActivator(sp))
    .UseInMemoryStorage()
    .UseConsole());
// This server only processes jobs placed on these two queues.
builder.Services.AddHangfireServer(o => o.Queues = ["default", "filemanager"]);
builder.Services.AddHostedService<StatusReportingService>();

var app = builder.Build();

// Without ApiSecretKey the session-key middleware is never added.
if (!string.IsNullOrEmpty(app.Services.GetRequiredService<AlessandriaConfig>().ApiSecretKey))
{
    app.UseSessionKey();
}
app.UseSwagger();
app.UseSwaggerUI();
app.UseHangfireDashboard("/hangfire", new DashboardOptions { Authorization = [new HangfireAuthorizationFilter()] });
app.MapControllers();
app.MapHub<WebSocketHub>("/api/hub");

// AddOrUpdate keys each job by its name, so a restart replaces the job rather than duplicating it.
// Hangfire's default time zone is UTC, so the hourly jobs run at :00 (maintain), :15 (expired
// messages), :30 (publish) and :45 (error notices). The daily jobs run at 00:00 (monitor), 02:00
// (backup), 03:00 (cache), 04:00 (old backups), 05:00 (update), 06:00 (consolidate) and 09:00
// (proposed downloads).
var recurringJobs = app.Services.GetRequiredService<IRecurringJobManager>();
recurringJobs.AddOrUpdate<Librarian>(nameof(Librarian.MaintainAll), o => o.MaintainAll(null), Cron.Hourly());
recurringJobs.AddOrUpdate<Librarian>(nameof(Librarian.MonitorAll), o => o.MonitorAll(null), Cron.Daily());
recurringJobs.AddOrUpdate<Librarian>(nameof(Librarian.PublishAll), o => o.PublishAll(null), Cron.Hourly(30));
recurringJobs.AddOrUpdate<Librarian>(nameof(Librarian.ClearVolatileCache), o => o.ClearVolatileCache(null), Cron.Daily(3));
recurringJobs.AddOrUpdate(nameof(Context.Backup), () => Context.Backup(null), Cron.Daily(2));
recurringJobs.AddOrUpdate(nameof(Context.RemoveOldBackups), () => Context.RemoveOldBackups(null), Cron.Daily(4));
recurringJobs.AddOrUpdate<MessageService>(nameof(MessageService.RemoveExpired), o => o.RemoveExpired(), Cron.Hourly(15));
recurringJobs.AddOrUpdate<MessageService>(nameof(MessageService.NotifyErrors), o => o.NotifyErrors(), Cron.Hourly(45));
recurringJobs.AddOrUpdate<MessageService>(nameof(MessageService.NotifyProposedDownloads), o => o.NotifyProposedDownloads(), Cron.Daily(9));
recurringJobs.AddOrUpdate<UpdaterService>(nameof(UpdaterService.Update), o => o.Update(null), Cron.Daily(5));
recurringJobs.AddOrUpdate<UpdaterService>(nameof(UpdaterService.ConsolidateUpdate), o => o.ConsolidateUpdate(null), Cron.Daily(6));

// Blocks until the host shuts down.
app.Run();

// The index is persisted by a foreground thread that never ends: the process ends with the host
// (unless a test host runs this program inside its own process).
LogManager.Shutdown();
if (System.Reflection.Assembly.GetEntryAssembly() == typeof(Program).Assembly)
{
    Environment.Exit(0);
}

public partial class Program
{
    /// <summary>
    /// Always an absolute path once startup has set it.
    /// </summary>
    public static string DataPath { get; set; }

    /// <summary>
    /// The JSON settings file, inside DataPath.
    /// </summary>
    public static string ConfigFilePhysicalFileName { get; set; }

    public static IConfiguration Configuration { get; set; }

    public static StartOptions StartOptions { get; set; } = new();
}
