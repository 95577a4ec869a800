using System.Reflection;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace RENBETIX.Extensions.ApplicationInsights.TelemetryInitializer
{
    /// <summary>
    /// Names the role and version of the sending application on every item.
    /// </summary>
    public class RENBETIXTelemetryInitializer : ITelemetryInitializer
    {
        private static readonly AssemblyName _EntryAssemblyName = (Assembly.GetEntryAssembly() ?? typeof(RENBETIXTelemetryInitializer).Assembly).GetName();

        public void Initialize(ITelemetry telemetry)
        {
            telemetry.Context.Cloud.RoleName ??= _EntryAssemblyName.Name;
            telemetry.Context.Component.Version ??= _EntryAssemblyName.Version?.ToString();
        }
    }

    /// <summary>
    /// Client errors (4xx, e.g. a missing token) are answers, not failures of the service.
    /// </summary>
    public class RequestTelemetryInitializer : ITelemetryInitializer
    {
        public void Initialize(ITelemetry telemetry)
        {
            if (telemetry is RequestTelemetry request && int.TryParse(request.ResponseCode, out var code) && code >= 400 && code < 500)
                request.Success = true;
        }
    }

    /// <summary>
    /// Cuts the SQL command text of SQL dependencies to 1000 characters.
    /// </summary>
    public class SqlTelemetryInitializer : ITelemetryInitializer
    {
        private const int _MaxCommandTextLength = 1000;

        public void Initialize(ITelemetry telemetry)
        {
            if (telemetry is DependencyTelemetry { Type: "SQL" } dependency && dependency.Data?.Length > _MaxCommandTextLength)
                dependency.Data = dependency.Data.Substring(0, _MaxCommandTextLength);
        }
    }
}

namespace RENBETIX.Extensions.ApplicationInsights.TelemetryProcessor
{
    /// <summary>
    /// Drops SQL dependency telemetry; everything else goes on to the next processor.
    /// </summary>
    public class DisableSqlTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _Next;

        public DisableSqlTelemetryProcessor(ITelemetryProcessor next)
        {
            _Next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public void Process(ITelemetry item)
        {
            if (item is DependencyTelemetry { Type: "SQL" }) return;
            _Next.Process(item);
        }
    }
}

namespace RENBETIX.Extensions.ApplicationInsights.Configuration
{
    public static class CTIAIConfigurationReader
    {
        /// <summary>
        /// Reads "ApplicationInsights:{key}" as bool; absent or not a bool gives defaultValue.
        /// </summary>
        public static bool GetApplicationInsightsConfigurationValue(IConfiguration configuration, string key, bool defaultValue)
        {
            return bool.TryParse(configuration[$"ApplicationInsights:{key}"], out var value) ? value : defaultValue;
        }
    }
}
