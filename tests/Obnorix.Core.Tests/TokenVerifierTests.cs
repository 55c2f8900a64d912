using Obnorix.Core.Security;

namespace Obnorix.Core.Tests;

public class TokenVerifierTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    private readonly TestKeys _keys = new();

    private TokenClaims? Verify(string token) => TokenVerifier.FromBase64(_keys.PublicBase64).Verify(token, "unlock", Now, "dev-1");

    private string Token(Action<Dictionary<string, object>>? edit = null, string alg = "EdDSA")
    {
        var claims = TestKeys.Claims("unlock", Now.AddHours(1));
        edit?.Invoke(claims);
        return _keys.Sign(claims, alg);
    }

    [Fact]
    public void A_valid_token_passes_with_its_claims()
    {
        var claims = Verify(Token(c => c["provider"] = "youtube"));

        Assert.NotNull(claims);
        Assert.Equal(("unlock", "dev-1", "j1"), (claims.Type, claims.Device, claims.Id));
        Assert.Equal(Now.AddHours(1), claims.Expires);
        Assert.Equal("youtube", claims.GetString("provider"));
        Assert.Null(claims.GetString("exp"));
        Assert.NotNull(Verify(Token(c => c["nbf"] = Now.AddMinutes(4).ToUnixTimeSeconds())));
    }

    [Fact]
    public void Any_doubt_gives_null()
    {
        var valid = Token();
        var parts = valid.Split('.');
        Assert.Null(Verify(new TestKeys().Sign(TestKeys.Claims("unlock", Now.AddHours(1)))));   // other key
        Assert.Null(Verify(parts[0] + "." + parts[1] + "." + Token(c => c["jti"] = "j2").Split('.')[2]));
        Assert.Null(Verify(Token(alg: "HS256")));
        Assert.Null(Verify(Token(c => c["iss"] = "other")));
        Assert.Null(Verify(Token(c => c["typ"] = "playback")));
        Assert.Null(Verify(Token(c => c["exp"] = Now.AddSeconds(-1).ToUnixTimeSeconds())));
        Assert.Null(Verify(Token(c => c["nbf"] = Now.AddMinutes(6).ToUnixTimeSeconds())));
        Assert.Null(Verify(Token(c => c["dev"] = "dev-2")));
        Assert.Null(Verify(parts[0] + "." + parts[1]));
        Assert.Null(Verify(valid + ".x"));
        Assert.Null(Verify("!!." + parts[1] + "." + parts[2]));
        Assert.Null(Verify(parts[0] + "." + parts[1] + ".AAAA"));
        Assert.Null(Verify("W10." + parts[1] + "." + parts[2]));            // header [] is no object
        Assert.Null(Verify("eyJhbGciOjF9." + parts[1] + "." + parts[2]));   // {"alg":1}
        Assert.Null(Verify(_keys.Sign(new[] { 1 })));                       // signed payload [1]
    }
}
