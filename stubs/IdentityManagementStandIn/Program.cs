// Stand-in for the identity-management server that IdentityManagementClient (009) calls: answers
// POST api/IdmPUBLIC/GetService (no token) and GetServicesByCategoryForMandantV2 (header "Jwt"
// with a JWT signed by the authentication stand-in, whose public key comes from its
// GET api/Authentication/GetValidationCert) from the data file named by "DataFile".
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace IdentityManagementStandIn
{
    public class ServiceEntry
    {
        public string ServiceToken { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string MandantToken { get; set; }
        public string ConnectionUrl { get; set; }
        public bool IsActive { get; set; }
        public bool IsWebApp { get; set; }
        public bool IsMandatory { get; set; }
    }

    public record GetServiceRequest(string ServiceToken);

    public record GetServicesByCategoryRequest(string ServiceCategory, string MandantToken, bool IncludeInactiveMandant);

    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();

            var dataFile = Path.Combine(AppContext.BaseDirectory, app.Configuration["DataFile"]);
            var services = JsonSerializer.Deserialize<List<ServiceEntry>>(File.ReadAllText(dataFile));
            var authenticationServiceUrl = new Uri(app.Configuration["AuthenticationServiceUrl"]);
            RsaSecurityKey signingKey = null;

            async Task<bool> IsValidJwt(HttpRequest request)
            {
                string jwt = request.Headers["Jwt"];
                if (string.IsNullOrWhiteSpace(jwt))
                    return false;

                if (signingKey == null)
                {
                    using var http = new HttpClient();
                    var xml = (await http.GetStringAsync(new Uri(authenticationServiceUrl, "api/Authentication/GetValidationCert"))).Trim();
                    if (xml.StartsWith('"'))
                        xml = JsonSerializer.Deserialize<string>(xml);
                    var rsa = RSA.Create();
                    rsa.FromXmlString(xml);
                    signingKey = new RsaSecurityKey(rsa);
                }

                try
                {
                    new JwtSecurityTokenHandler().ValidateToken(jwt.Split(',')[0].Trim(), new TokenValidationParameters
                    {
                        IssuerSigningKey = signingKey,
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        RequireExpirationTime = true,
                        ClockSkew = TimeSpan.Zero
                    }, out _);
                    return true;
                }
                catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
                {
                    return false;
                }
            }

            app.MapPost("/api/IdmPUBLIC/GetService", (GetServiceRequest request) =>
            {
                var service = services.FirstOrDefault(s => s.IsActive && s.ServiceToken == request.ServiceToken);
                return service == null ? Results.NotFound($"Service '{request.ServiceToken}' not found") : Results.Ok(service);
            });

            app.MapPost("/api/IdmPUBLIC/GetServicesByCategoryForMandantV2", async (HttpRequest http, GetServicesByCategoryRequest request) =>
            {
                if (!await IsValidJwt(http))
                    return Results.Unauthorized();

                return Results.Ok(services.Where(s => s.IsActive && s.Category == request.ServiceCategory && s.MandantToken == request.MandantToken).ToList());
            });

            return app;
        }
    }
}
