// Stand-in for the authentication (sign-in) server that Authentication.Client.AuthenticationClient (006)
// calls: GET api/Authentication/GetValidationCert (public RSA key as XML), POST AuthenticateMATV3,
// POST RefreshJWTTokenV2 and GET IsAuthenticationTokenValid. It checks MAT secrets and auth tokens
// against "Mats"/"AuthTokens" of appsettings.json and issues RS256 JWTs (Version 5 claims read by
// 007's JwtSecurityTokenExtension) with a key made at first start and kept in "KeyFile".
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace AuthenticationStandIn
{
    public class MatEntry
    {
        public string Token { get; set; }
        public string Secret { get; set; }
        public string MandantToken { get; set; }
        public string MandantKurzname { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string MandantAblaufDatum { get; set; }
    }

    public record AuthenticateMATRequest(string MandantAccessTokenSecret, string MandantToken);

    public record RefreshJWTRequest(string Jwt);

    public record AuthenticateMATResponse(string Jwt, string Message, bool? MATExists, bool? MATIsActive, bool? IsMaintenance);

    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();

            var mats = app.Configuration.GetSection("Mats").Get<List<MatEntry>>() ?? new List<MatEntry>();
            var authTokens = app.Configuration.GetSection("AuthTokens").Get<string[]>() ?? Array.Empty<string>();
            var lifetime = TimeSpan.FromMinutes(app.Configuration.GetValue("JwtLifetimeMinutes", 480));

            var rsa = RSA.Create(2048);
            var keyFile = Path.Combine(AppContext.BaseDirectory, app.Configuration["KeyFile"]);
            if (File.Exists(keyFile))
                rsa.FromXmlString(File.ReadAllText(keyFile));
            else
                File.WriteAllText(keyFile, rsa.ToXmlString(true));
            var signingKey = new RsaSecurityKey(rsa);

            string IssueJwt(MatEntry mat)
            {
                var claims = new Dictionary<string, string>
                {
                    ["AuthSessionToken"] = Guid.NewGuid().ToString("N"), ["AuthToken"] = mat.Token, ["Key"] = mat.Token,
                    ["MandantToken"] = mat.MandantToken, ["MandantKurzname"] = mat.MandantKurzname ?? "", ["ProviderType"] = "MAT",
                    ["LastName"] = mat.Description ?? "", ["FirstName"] = "", ["EMail"] = "", ["UserAnzeigeName"] = mat.Description ?? "",
                    ["IsSysAdmin"] = "false", ["AuthenticationType"] = "0", ["Type"] = "2", ["MandantAblaufDatum"] = mat.MandantAblaufDatum ?? "",
                    ["Version"] = "5", ["IdentityToken"] = mat.Token, ["DeviceName"] = mat.Description ?? "", ["UserName"] = mat.Token
                };
                var token = new JwtSecurityToken("AuthenticationStandIn", null, claims.Select(c => new Claim(c.Key, c.Value)),
                    DateTime.UtcNow, DateTime.UtcNow.Add(lifetime), new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256));
                return new JwtSecurityTokenHandler().WriteToken(token);
            }

            app.MapGet("/api/Authentication/GetValidationCert", () => Results.Json(rsa.ToXmlString(false)));

            app.MapPost("/api/Authentication/AuthenticateMATV3", (AuthenticateMATRequest request) =>
            {
                var mat = mats.FirstOrDefault(m => m.Secret == request.MandantAccessTokenSecret && m.MandantToken == request.MandantToken);
                if (mat == null)
                    return Results.Json(new AuthenticateMATResponse(null, "MAT unknown", false, false, false), statusCode: 401);
                if (!mat.IsActive)
                    return Results.Json(new AuthenticateMATResponse(null, "MAT not active", true, false, false), statusCode: 401);
                return Results.Json(new AuthenticateMATResponse(IssueJwt(mat), "OK", true, true, false));
            });

            app.MapPost("/api/Authentication/RefreshJWTTokenV2", (RefreshJWTRequest request) =>
            {
                // the old token may be expired, but it must carry our signature and name a MAT that is still active
                try
                {
                    new JwtSecurityTokenHandler().ValidateToken(request.Jwt?.Split(',')[0].Trim(), new TokenValidationParameters
                    {
                        IssuerSigningKey = signingKey, ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = false
                    }, out var validated);
                    var key = ((JwtSecurityToken)validated).Claims.FirstOrDefault(c => c.Type == "Key")?.Value;
                    var mat = mats.FirstOrDefault(m => m.IsActive && m.Token == key);
                    return mat == null ? Results.Unauthorized() : Results.Json(IssueJwt(mat));
                }
                catch (Exception ex) when (ex is SecurityTokenException || ex is ArgumentException)
                {
                    return Results.Unauthorized();
                }
            });

            app.MapGet("/api/Authentication/IsAuthenticationTokenValid", (string authenticationToken) =>
                Results.Json(authTokens.Contains(authenticationToken)));

            return app;
        }
    }
}
