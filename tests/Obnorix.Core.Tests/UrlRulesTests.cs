using Obnorix.Core.Api;
using Obnorix.Core.Content;

namespace Obnorix.Core.Tests;

public class UrlRulesTests
{
    [Theory]
    [InlineData("https://Docs.Example.com/docs/a", true)]
    [InlineData("http://docs.example.com/docs/a", false)]
    [InlineData("https://docs.example.com/blog", false)]
    [InlineData("https://docs.example.com/docs%2Fb", true)]
    [InlineData("https://video.example.com/v/42", true)]
    [InlineData("https://video.example.com/v/x", false)]
    [InlineData("https://bad.example.com/", false)]
    [InlineData("https://open.example.com/any/page", true)]
    [InlineData("not a url", false)]
    public void Matches_only_https_urls_of_a_rule(string url, bool allowed)
    {
        PathRule[] rules =
        [
            new("docs.example.com", "/docs/", null),
            new("VIDEO.example.com", null, @"^/v/\d+$"),
            new("bad.example.com", "/", "["),
            new("open.example.com", null, null),
        ];
        Assert.Equal(allowed, UrlRules.Matches(url, rules));
    }

    [Theory]
    [InlineData("https://school.test:5080/play/3", true)]
    [InlineData("https://SCHOOL.test:5080/play/3?x=1", true)]
    [InlineData("https://school.test:5081/play/3", false)]
    [InlineData("https://school.test:5080/api/x", false)]
    [InlineData("http://school.test:5080/play/3", false)]
    public void Interactive_player_keeps_scheme_host_port_and_play_path(string url, bool allowed)
        => Assert.Equal(allowed, UrlRules.IsInteractivePlayer(url, "https://school.test:5080/play/1"));

    [Theory]
    [InlineData("https://obnorix.player/player.html?id=1", true)]
    [InlineData("https://OBNORIX.player:8443/x", true)]
    [InlineData("http://obnorix.player/player.html", false)]
    [InlineData("https://www.youtube.com/embed/x", false)]
    public void Player_host_is_https_on_that_host(string url, bool allowed)
        => Assert.Equal(allowed, UrlRules.IsPlayerHost(url, "obnorix.player"));
}
