// STAND-IN: the Azure AD sign-in (an OpenID Connect provider) that the Web Manager trusts cannot be had
// here. This small server publishes an OpenID discovery document, its signing key, and a token endpoint
// that issues RS256 JWTs for the configured client id (PlatformAuth:ClientID), audience that client id.
// Run it on 127.0.0.1 and point the Web Manager's PlatformAuth:Authority at it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace SolviLix.Platform.SignIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        public static WebApplication CreateApp(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var clientId = app.Configuration["PlatformAuth:ClientID"];
            // The key and kid are made anew each time the app is built, so tokens from an earlier
            // run fail validation; Azure AD keeps its signing keys across requests and rotates
            // them.
            var signingKey = RSA.Create(2048);
            var keyId = Guid.NewGuid().ToString("N");

            string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

            app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = Issuer(request),
                ["jwks_uri"] = Issuer(request) + "/discovery/keys",
                ["token_endpoint"] = Issuer(request) + "/oauth2/token",
                ["response_types_supported"] = new[] { "token" },
                ["grant_types_supported"] = new[] { "client_credentials" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
            }));

            app.MapGet("/discovery/keys", () =>
            {
                var key = signingKey.ExportParameters(false);
                return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64Url(key.Modulus), e = Base64Url(key.Exponent) } } });
            });

            app.MapPost("/oauth2/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                // Only client_id is checked; grant_type and any client secret are ignored, whereas
                // Azure AD requires a client credential for this grant.
                if (string.IsNullOrEmpty(clientId) || form["client_id"] != clientId)
                {
                    return Results.Json(new { error = "unauthorized_client" }, statusCode: StatusCodes.Status400BadRequest);
                }

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId }));
                var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    iss = Issuer(request),
                    aud = clientId,
                    sub = (string)form["username"] ?? clientId,
                    iat = now,
                    nbf = now,
                    exp = now + 3600
                }));
                var signature = signingKey.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Results.Json(new { access_token = $"{header}.{payload}.{Base64Url(signature)}", token_type = "Bearer", expires_in = 3600 });
            });

            return app;
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
