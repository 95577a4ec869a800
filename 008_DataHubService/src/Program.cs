/*
 * Builds and runs the generic host for the web API, handing service registration and pipeline
 * setup to Startup. The default builder supplies configuration, logging and Kestrel hosting.
 * Service-provider validation is switched on, so a broken dependency graph stops the process at
 * startup rather than failing on the first request that needs it.
 */
namespace DataHub.Service
{
	using Authentication.Client.Extensions;

	using RENBETIX.Extensions.ApplicationInsights.TelemetryInitializer;
	using RENBETIX.Extensions.Authentication.Extensions;

	using DataHub.Database.DBContext;
	using DataHub.Service.BusinessLayer.Handler;
	using DataHub.Service.BusinessLayer.Interfaces;
	using DataHub.Service.BusinessLayer.Services;
	using DataHub.Service.Filters;
	using DataHub.Service.Settings;

	using IdentityManagement.Client.Extensions;
	using IdentityManagement.Client.Models;

	using Microsoft.ApplicationInsights.AspNetCore.Extensions;
	using Microsoft.ApplicationInsights.Extensibility;
	using Microsoft.AspNetCore;
	using Microsoft.AspNetCore.Authentication;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Builder;
	using Microsoft.AspNetCore.Cors.Infrastructure;
	using Microsoft.AspNetCore.Hosting;
	using Microsoft.AspNetCore.Mvc;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.Extensions.Configuration;
	using Microsoft.Extensions.DependencyInjection;
	using Microsoft.Extensions.Hosting;
	using Microsoft.Extensions.Logging;

	using NSwag;
	using NSwag.AspNetCore;
	using NSwag.Generation.AspNetCore;

	using Newtonsoft.Json.Serialization;

	public class Program
	{
		public static void Main(string[] args)
		{
			// Build runs the provider validation configured below and throws there on a bad
			// registration; Run blocks until the host shuts down.
			CreateHostBuilder(args).Build().Run();
		}

		public static IHostBuilder CreateHostBuilder(string[] args)
		{
			return Host.CreateDefaultBuilder(args)
					   .UseDefaultServiceProvider(opts =>
					   {
						   // Every registered service is resolved once at Build, so a missing
						   // dependency throws immediately.
						   opts.ValidateOnBuild = true;
						   // Resolving a scoped service, such as the DbContexts, from the root
						   // provider or from inside a singleton throws.
						   opts.ValidateScopes = true;
					   })
					   .ConfigureWebHostDefaults(webBuilder =>
					   {
						   // The runtime calls Startup.ConfigureServices first and
						   // Startup.Configure afterwards.
						   webBuilder.UseStartup<Startup>();
					   });
		}
	}
}
