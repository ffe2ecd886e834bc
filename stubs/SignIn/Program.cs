// Plain stand-in for the Microsoft identity platform's token endpoint, for tests and tries on this machine.
// It serves HTTPS on 127.0.0.1 and hands out a fresh random access token to every token request; it checks nothing.
// Arguments: port, certificate PEM file, key PEM file.
using System.Net;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(args[0]),
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]))));
var app = builder.Build();
app.MapPost("/{tenant}/oauth2/v2.0/token", () => Results.Json(new
{
    token_type = "Bearer",
    expires_in = 3600,
    access_token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
}));
app.Run();
