using Microsoft.Extensions.Options;
using PrileBex.Next.ConfigApi.Repositories;
using PrileBex.Next.ConfigApi.Security;
using PrileBex.Next.ConfigApi.Services;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

const string ServiceName = "config-api";
var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var services = builder.Services;

services.AddControllers();
services.Configure<InstallationIdentityOptions>(configuration.GetSection(InstallationIdentityOptions.SectionName));
services.Configure<AutomaticBackupOptions>(configuration.GetSection(AutomaticBackupOptions.SectionName));
services.Configure<DeviceVerificationOptions>(configuration.GetSection(DeviceVerificationOptions.SectionName));
services.Configure<AgentAuthenticationOptions>(configuration.GetSection(AgentAuthenticationOptions.SectionName));

// Every file lives in the data folder (setting PersistentStorage:DataDirectory); the legacy data is
// migrated once, before the first store reads it.
services.AddSingleton(_ => new PersistentStorageLayout(ServiceName, configuration[PersistentStorageLayout.DataDirectorySetting]));
services.AddSingleton(provider => provider.GetRequiredService<PersistentStorageLayout>().MigrateLegacyData());
services.AddSingleton(provider => new JsonDriverCatalogRepository(DataFile(provider, "drivers.json")));
services.AddSingleton<IDriverCatalogRepository>(provider => provider.GetRequiredService<JsonDriverCatalogRepository>());
services.AddSingleton<IMutableDriverCatalogRepository>(provider => provider.GetRequiredService<JsonDriverCatalogRepository>());
services.AddSingleton<IConfigurationRepository>(provider =>
{
    var installation = provider.GetRequiredService<IOptions<InstallationIdentityOptions>>().Value;
    return new JsonConfigurationRepository(provider.GetRequiredService<IDriverCatalogRepository>(), DataFile(provider, "configurations.json"),
        installation.AgentId, installation.PlantId);
});
services.AddSingleton(provider => new DeviceVerificationService(DataFile(provider, "device-verifications.json"),
    provider.GetRequiredService<IOptions<DeviceVerificationOptions>>().Value));
services.AddSingleton(provider => new RegisterReadAuditStore(DataFile(provider, "register-read-audit.jsonl"),
    provider.GetRequiredService<ILogger<RegisterReadAuditStore>>()));
services.AddSingleton(provider => new AgentRemoteCommandService(provider.GetRequiredService<IConfigurationRepository>(),
    DataFile(provider, "agent-remote-commands.json")));
services.AddSingleton(provider => new DriverCatalogPackageService(provider.GetRequiredService<IMutableDriverCatalogRepository>(),
    provider.GetRequiredService<IConfigurationRepository>(), DataFile(provider, "driver-catalog-backups"),
    new DriverCatalogPackageSigner(DataFile(provider, "driver-catalog-signing-key.json"))));
services.AddSingleton<DriverDeploymentService>();
services.AddSingleton<CommissioningService>();
services.AddSingleton(provider => new PersistentStorageHealthInspector(DataFile(provider, "")));
services.AddSingleton(provider => new DataBackupService(ServiceName, DataFile(provider, "")));
services.AddSingleton(provider => new AutomaticBackupCoordinator(provider.GetRequiredService<DataBackupService>(),
    provider.GetRequiredService<IOptions<AutomaticBackupOptions>>().Value));
services.AddHostedService<AutomaticBackupWorker>();
services.AddSingleton(provider => new AgentConfigurationAuthenticator(provider.GetRequiredService<IOptions<AgentAuthenticationOptions>>().Value));
services.AddSingleton<OperatorPlantAccess>();
services.AddSingleton<ModbusTcpReader>();
services.AddSingleton<SmaEnergyMeterReader>();
services.AddSingleton<AuroraSerialReader>();
services.AddSingleton<DeviceTestExcelExporter>();

var app = builder.Build();
// The stores load (and migrate) their files at start rather than at the first request.
app.Services.GetRequiredService<IConfigurationRepository>();
// Operator sign-in is another service; its stand-in (stubs/OperatorSignInStandIn.cs) is loaded only
// when the setting OperatorSignInStandIn:Assembly names the stand-ins' assembly.
if (configuration["OperatorSignInStandIn:Assembly"] is { Length: > 0 } signInStandIn)
{
    app.Use(System.Reflection.Assembly.LoadFrom(Path.GetFullPath(signInStandIn))
        .GetType("PrileBex.Next.Stubs.OperatorSignInStandIn", throwOnError: true)!.GetMethod("InvokeAsync")!
        .CreateDelegate<Func<HttpContext, RequestDelegate, Task>>());
}
app.Use(app.Services.GetRequiredService<AgentConfigurationAuthenticator>().GuardAsync);
app.MapControllers();
app.Run();

static string DataFile(IServiceProvider provider, string name) =>
    Path.Combine(provider.GetRequiredService<PersistentStorageMigrationReport>().DataDirectory, name);

/// <summary>
/// Public so that tests can start the application with WebApplicationFactory.
/// </summary>
public partial class Program;
