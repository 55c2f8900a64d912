using Obnorix.Core.Api;
using Obnorix.Core.Lock;

namespace Obnorix.Core.Tests;

public class LimitAndAppRulesTests
{
    private static DeviceConfig Config(List<LimitDto> limits, Dictionary<string, string>? categories = null)
        => new(DateTimeOffset.UnixEpoch, "", new DeviceInfo(1, "windows", "dev-1", null),
            new PolicyDto(true, 1, 60, 30, new ScheduleDto([]), true, true, ""),
            [], limits, categories ?? [], [], null, "UTC");

    [Fact]
    public void An_app_limit_trips_at_exactly_its_minutes()
    {
        var config = Config([new("app", "Game.exe", 30, null, null)]);
        Assert.Null(LimitEvaluator.Exceeded("game", new Dictionary<string, double> { ["game.exe"] = 1799 }, config));
        Assert.Same(config.Limits[0],
            LimitEvaluator.Exceeded("C:/Games/GAME.EXE", new Dictionary<string, double> { ["game.exe"] = 1000, ["Game"] = 800 }, config));
    }

    [Fact]
    public void A_category_limit_sums_apps_keyed_with_or_without_exe_and_spares_protected_apps()
    {
        var config = Config([new("category", "browser", 10, null, null), new("app", "explorer", 0, null, null)],
            new() { ["chrome.exe"] = "browser", ["firefox"] = "browser" });
        var usage = new Dictionary<string, double> { ["chrome.exe"] = 300, ["firefox"] = 299, ["explorer.exe"] = 5000 };

        Assert.Null(LimitEvaluator.Exceeded("firefox.exe", usage, config));
        usage["firefox"] = 300;
        Assert.Same(config.Limits[0], LimitEvaluator.Exceeded("firefox.exe", usage, config));
        Assert.Null(LimitEvaluator.Exceeded("notepad", usage, config));
        Assert.Null(LimitEvaluator.Exceeded("Explorer.EXE", usage, config));
    }

    [Fact]
    public void App_rules_normalize_once_and_allow_protected_and_listed_apps()
    {
        Assert.Equal("foo", AppRules.Normalize(" C:/Apps/Foo.EXE "));
        Assert.Equal("foo.exe", AppRules.Normalize("foo.exe.exe"));
        Assert.True(AppRules.IsProtected("ShellHost.exe"));
        Assert.True(AppRules.IsProtected("Obnorix.StudentApp.exe"));
        var rules = new AppRules(["Calc.exe"]);
        Assert.True(rules.IsAllowedWhileLocked("CALC"));
        Assert.True(rules.IsAllowedWhileLocked("dwm.exe"));
        Assert.False(rules.IsAllowedWhileLocked("notepad.exe"));
    }
}
