/*
 * Registers the hub's services and builds its HTTP pipeline. ConfigureServices reads the Cors,
 * CleanUp, DatabaseProvider, connection string and ApplicationInsights settings. From these it
 * registers CORS, SignalR, two token schemes under a fallback policy that requires an
 * authenticated user, two DbContexts on either SQLite or SQL Server, business services, health
 * checks, Swagger and Newtonsoft-based controllers. Configure then runs: it orders routing, CORS,
 * authentication and authorization ahead of the endpoints, and it migrates the database at startup
 * only when it is SQLite.
 */
namespace DataHub.Service
{
	using Authentication.Client.Extensions;
	using Authentication.Client.Models;

	using RENBETIX.Extensions.ApplicationInsights.Configuration;
	using RENBETIX.Extensions.ApplicationInsights.TelemetryInitializer;
	using RENBETIX.Extensions.ApplicationInsights.TelemetryProcessor;
	using RENBETIX.Extensions.Authentication.Abstracts.Interfaces;
	using RENBETIX.Extensions.Authentication.Extensions;
	using RENBETIX.Extensions.Authentication.AuthenticationHandler;

	using DataHub.Database.DBContext;
	using DataHub.Service.BusinessLayer.Handler;
	using DataHub.Service.BusinessLayer.Interfaces;
	using DataHub.Service.BusinessLayer.Services;
	using DataHub.Service.Settings;

	using IdentityManagement.Client.Extensions;
	using IdentityManagement.Client.Models;

	using Microsoft.ApplicationInsights.AspNetCore.Extensions;
	using Microsoft.ApplicationInsights.DependencyCollector;
	using Microsoft.ApplicationInsights.Extensibility;
	using Microsoft.AspNetCore.Authentication;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Builder;
	using Microsoft.AspNetCore.Cors.Infrastructure;
	using Microsoft.AspNetCore.Hosting;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.Extensions.Configuration;
	using Microsoft.Extensions.DependencyInjection;
	using Microsoft.Extensions.Hosting;
	using Microsoft.Extensions.Logging;

	using System.Collections.Generic;
	using System.Linq;

	using AuthTokenAuthenticationHandler = Service.AuthenticationHandler.AuthTokenAuthenticationHandler;
	using DataHub.Service.Filters;
	using NSwag.AspNetCore;
	using NSwag.Generation.AspNetCore;
	using NSwag;
	using Microsoft.AspNetCore.Routing;
	using Newtonsoft.Json.Serialization;
	using Microsoft.AspNetCore.Mvc;
	using Newtonsoft.Json;
	using System;
	using RENBETIX.Extensions.StartupSettings;

	public class Startup
	{
		/// <summary>
		/// Names looked up under ConnectionStrings; the provider switch in ConfigureServices
		/// decides which one is used.
		/// </summary>
		private readonly string _MsSqlConnectionStringName = "DataHubDB";
		private readonly string _SqliteConnectionStringName = "DataHubSqlite";

		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		public void ConfigureServices(IServiceCollection services)
		{
			// Removes the default console and event-log providers so only Debug remains; Configure
			// later adds log4net to the factory.
			services.AddLogging(logging => logging.ClearProviders().AddDebug());

			// Services for ApplicationInsights...
			// see https://docs.microsoft.com/en-us/azure/azure-monitor/app/asp-net-core#monitoring-an-ilogger-or-microsoftextensionslogging-trace
			// and https://github.com/microsoft/ApplicationInsights-aspnetcore/wiks/Use-cluster-telemetry-processor
			ConfigureServicesApplicationInsights(services);

			// Enable http clients in net core
			services.AddHttpClient();

			// Read out CORS settings
			var cors = new CorsSettings();
			// The section is registered as IOptions<CorsSettings> for injection and also bound
			// into a local copy, because the policy must be built now, before any options can be
			// resolved.
			var corsConfiguration = Configuration.GetSection("Cors");
			services.Configure<CorsSettings>(corsConfiguration);
			corsConfiguration.Bind(cors);

			// Define the rules for cors
			if (cors?.AllowedOrigins is not null && cors.AllowedOrigins.ToArray() is not null)
			{
				// The named policy exists only when AllowedOrigins is configured.
				services.AddCors(options =>
				{
					options.AddPolicy("CorsPolicy",
						builder => {
							// Credentials are allowed only together with an explicit origin list,
							// since ASP.NET Core rejects AllowAnyOrigin combined with
							// AllowCredentials.
							builder.WithOrigins(cors.AllowedOrigins.ToArray())
								.AllowAnyHeader()
								.AllowAnyMethod()
								.AllowCredentials();
						});
				});
			}

			// The CleanUp section is bound as a list, so it is injected as
			// IOptions<List<CleanUpSettings>>.
			services.Configure<List<CleanUpSettings>>(Configuration.GetSection("CleanUp"));

			// Needed for the NotificationHub mapped in Configure.
			services.AddSignalR();

			services.AddRENBETIXAuthentication();

			System.Console.WriteLine("configure database");
			services.AddRENBETIXAuthenticationClient((serviceProvider, options) => {

				// This lambda runs when the client options are built, not now, so it can use the
				// IUrlResolverService singleton registered further down; new Uri throws if the
				// returned text is not an absolute URI.
				var authenticationServiceUrlResolver = serviceProvider.GetRequiredService<IUrlResolverService>();
				var authenticationServiceUrl = authenticationServiceUrlResolver.GetAuthenticationServiceUrl();
				options.AuthenticationServiceUrl = new System.Uri(authenticationServiceUrl);
			});

			System.Console.WriteLine("configure database");
			services.AddRENBETIXIdentityManagementClient(options =>
			{
				// A missing key yields null, and new Uri then throws when these options are first
				// built.
				var identityManagementServiceUrlConfigValue = Configuration["IdentityManagementServiceConnection"];
				options.IdentityManagementServiceUrl = new Uri(identityManagementServiceUrlConfigValue);
			});

			System.Console.WriteLine("configure database");
			// "Jwt" is the default scheme; both handlers are added with no extra option setup.
			services.AddAuthentication("Jwt")
				.AddScheme<AuthenticationSchemeOptions, JWTAuthenticationHandler>("Jwt", null)
				.AddScheme<AuthenticationSchemeOptions, AuthTokenAuthenticationHandler>("AuthToken", null);

			System.Console.WriteLine("configure database");
			services.AddAuthorization(options =>
			{
				options.AddIsScriptMATSystemPolicy();

				// Applies to every endpoint without its own authorization metadata and tries both
				// schemes, so an endpoint must opt out explicitly to be reachable without a token.
				options.FallbackPolicy = new AuthorizationPolicyBuilder("Jwt", "AuthToken")
					.RequireAuthenticatedUser()
					.Build();
			});

			System.Console.WriteLine("configure database");
			// A missing key returns "unknown", which reaches the default branch below; a present
			// value is trimmed and lowercased, so " SQLite " becomes "sqlite".
			var databaseProvider = Configuration.GetValue("DatabaseProvider", "unknown");
			if (string.IsNullOrWhiteSpace(databaseProvider))
				databaseProvider = Configuration["DatabaseProvider"];
			if (!string.IsNullOrWhiteSpace(databaseProvider))
				databaseProvider = databaseProvider.Trim().ToLower();

			System.Console.WriteLine(databaseProvider);

			// Only "sqlite" selects SQLite; "mssqlserver", "unknown" and any other value use SQL
			// Server.
			switch (databaseProvider)
			{
				case "sqlite":
					// Both contexts use the same connection string and migrations assembly; the
					// contexts and their options are scoped, one per request.
					services.AddDbContext<DataHubDBContext>(options =>
					{
						options.UseSqlite(
							Configuration.GetConnectionString(_SqliteConnectionStringName),
							x => x.MigrationsAssembly("DataHub.Database.Migrations.Sqlite"));
					}, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

					services.AddDbContext<ReadOnlyDBContext>(options =>
					{
						options.UseSqlite(
							Configuration.GetConnectionString(_SqliteConnectionStringName),
							x => x.MigrationsAssembly("DataHub.Database.Migrations.Sqlite"));
					}, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
					break;

				case "mssqlserver":
				default:
					System.Console.WriteLine("adddbcontext");
					// Same pair of contexts as the SQLite branch, pointed at the SQL Server
					// connection string and its own migrations assembly.
					services.AddDbContext<DataHubDBContext>(options =>
					{
						options.UseSqlServer(
							Configuration.GetConnectionString(_MsSqlConnectionStringName),
							x => x.MigrationsAssembly("DataHub.Database.Migrations.MsSqlServer"));
					}, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

					services.AddDbContext<ReadOnlyDBContext>(options =>
					{
						options.UseSqlServer(
							Configuration.GetConnectionString(_MsSqlConnectionStringName),
							x => x.MigrationsAssembly("DataHub.Database.Migrations.MsSqlServer"));
					}, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
					break;
			}

			// With ValidateScopes on, these singletons must not depend on the scoped DbContexts,
			// or resolution throws.
			services.AddSingleton<IMandantResolveHandler, MandantResolveHandler>();

			// DI urlResolverService
			services.AddSingleton<IUrlResolverService, UrlResolverService>();

			// Transient: a new instance each time one is resolved.
			services.AddTransient<IAuthenticationClientService, AuthenticationClientService>();
			services.AddTransient<IIdentityManagementClientService, IdentityManagementClientService>();
			services.AddTransient<IDataHubService, DataHubService>();


			// Configure Health Checks
			services.AddHealthChecks();

			// Configure Swagger
			services.AddSwaggerDocument(config =>
			{
				// Runs after the document is generated and overwrites its version and title.
				config.PostProcess = document =>
				{
					document.Info.Version = "v1";
					document.Info.Title = "DataHub.Service API";
				};
			});

			// Show nulls in Model Serialization
			// https://stackoverflow.com/a/55858761
			services.AddControllers(options => {
				// The filter runs for every controller action; the chained DefaultContractResolver
				// replaces the camel-case resolver that AddNewtonsoftJson uses by default, so
				// property names are written as declared.
				options.Filters.Add<CustomExceptionFilter>();
			})
				.AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());

			//Verwende die selben Logger wie unser CommonFramework
			//see https://stackoverflow.com/a/44956819
			services.AddSingleton<ILogger>(s => s.GetRequiredService<ILogger<Startup>>());
			RENBETIX.Extensions.StartupSettings.StartupSettings.SetStartupSettings();
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, DataHubDBContext dataHubDBContext)
		{
			// The OpenAPI document and Swagger UI are served only in Development.
			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
				app.UseOpenApi();
				app.UseSwaggerUi();
			}

			// The order matters. Routing comes first so that CORS and authorization can see the
			// selected endpoint's metadata. CORS precedes authentication so that preflight
			// requests are answered without a token. All of them must run before UseEndpoints
			// executes the endpoint.
			app.UseRouting();

			app.UseCors("CorsPolicy");

			app.UseAuthentication();
			app.UseAuthorization();

			app.UseEndpoints(endpoints =>
			{
				endpoints.MapControllers();
				// SignalR clients connect here, and the fallback policy requires them to be
				// authenticated.
				endpoints.MapHub<NotificationHub>("/notificationHub");
				// AllowAnonymous exempts this route from the fallback policy, so health probes
				// need no token.
				endpoints.MapHealthChecks("api/health/check").AllowAnonymous();
			});

			// The log4net provider is added here, alongside the Debug provider registered in
			// ConfigureServices, using the Web.log.config file.
			loggerFactory.AddLog4Net("Web.log.config", true);

			// Migrate applies pending migrations from the SQLite migrations assembly; a SQL Server
			// database is left untouched at startup.
			if (dataHubDBContext.Database.IsSqlite())
				dataHubDBContext.Database.Migrate();
		}

		private void ConfigureServicesApplicationInsights(IServiceCollection services)
		{
			// Every registered ITelemetryInitializer is applied to each telemetry item.
			services.AddSingleton<ITelemetryInitializer, RENBETIXTelemetryInitializer>();
			services.AddSingleton<ITelemetryInitializer, RequestTelemetryInitializer>();

			// WORKAROUND for https://github.com/microsoft/ApplicationInsights-dotnet/issues/2176
			var aiInstrumentationKey = Configuration["ApplicationInsights:ConnectionString"];

			// Each flag is read with its own boolean: false for event counters, performance
			// counters, live metrics, Azure metadata, App Service heartbeat and SQL dependencies,
			// and true for diagnostics, heartbeat and dependency tracking.
			var isEnabledEventCounter = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableEventCounterCollectionModule), false);
			var isEnabledPerformanceCounter = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnablePerformanceCounterCollectionModule), false);
			var isEnabledQuickPulseMetric = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableQuickPulseMetricStream), false);
			var isEnabledDiagnostics = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableDiagnosticsTelemetryModule), true);
			var isEnabledHeartbeat = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableHeartbeat), true);
			var isEnabledAzureInstanceMetadata = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableAzureInstanceMetadataTelemetryModule), false);
			var isEnabledAppServicesHeartbeat = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableAppServicesHeartbeatTelemetryModule), false);
			var isEnabledDependencyTracking = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, nameof(ApplicationInsightsServiceOptions.EnableDependencyTrackingTelemetryModule), true);
			var isEnableSqlDependencies = CTIAIConfigurationReader.GetApplicationInsightsConfigurationValue(Configuration, "EnableSqlDependencies", false);

			// When SQL dependencies are enabled an SQL initializer is added; otherwise a telemetry
			// processor is added to the pipeline in its place.
			if (isEnableSqlDependencies)
				services.AddSingleton<ITelemetryInitializer, SqlTelemetryInitializer>();
			else
			{
				services.AddApplicationInsightsTelemetryProcessor<DisableSqlTelemetryProcessor>();
			}

			// Adaptive sampling is off, so telemetry is not sampled, and
			// TelemetryConfiguration.Active is set up as well.
			services.AddApplicationInsightsTelemetry(o => {
				o.ConnectionString = aiInstrumentationKey;
				o.EnableAdaptiveSampling = false;
				o.EnableActiveTelemetryConfigurationSetup = true;
				o.EnableDependencyTrackingTelemetryModule = isEnabledDependencyTracking;
				o.EnableEventCounterCollectionModule = isEnabledEventCounter;
				o.EnablePerformanceCounterCollectionModule = isEnabledPerformanceCounter;
				o.EnableQuickPulseMetricStream = isEnabledQuickPulseMetric;
				o.EnableDiagnosticsTelemetryModule = isEnabledDiagnostics;
				o.EnableHeartbeat = isEnabledHeartbeat;
				o.EnableAzureInstanceMetadataTelemetryModule = isEnabledAzureInstanceMetadata;
				o.EnableAppServicesHeartbeatTelemetryModule = isEnabledAppServicesHeartbeat;
			});

			// SQL command text is captured only when the same EnableSqlDependencies setting is on,
			// so that one value controls both the initializer choice above and this
			// instrumentation.
			services.ConfigureTelemetryModule<DependencyTrackingTelemetryModule>((module, o) => {
				module.EnableSqlCommandTextInstrumentation = isEnableSqlDependencies;
			});
		}
	}
}
