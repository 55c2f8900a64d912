using Obnorix.Core.Api;
using Obnorix.Core.Lock;

namespace Obnorix.Core.Tests;

public class LockEvaluatorTests
{
    // A Wednesday, noon UTC; the config's zone is UTC.
    private static readonly DateTimeOffset Noon = new(2026, 12, 16, 12, 0, 0, TimeSpan.Zero);
    private readonly TestKeys _keys = new();

    private DeviceConfig Config(bool active = true, List<ScheduleWindow>? windows = null, List<LimitDto>? limits = null, string? key = null)
        => new(Noon, key ?? _keys.PublicBase64, new DeviceInfo(1, "windows", "dev-1", null),
            new PolicyDto(active, 1, 60, 30, new ScheduleDto(windows ?? []), true, true, ""),
            [], limits ?? [], [], [], null, "UTC");

    private static LockDecision Evaluate(DeviceConfig? config, DateTimeOffset now, string? token = null, DateTimeOffset? overrideUntil = null)
        => LockEvaluator.Evaluate(new LockInputs(config, token, "dev-1", now, overrideUntil));

    private static readonly List<LimitDto> Bedtime = [new("bedtime", "device", null, "21:30", "06:00")];

    [Fact]
    public void Locks_by_default_and_explains_each_exception()
    {
        Assert.Equal(new LockDecision(true, LockReason.Apps), Evaluate(Config(), Noon));
        Assert.Equal(new LockDecision(false, LockReason.NoConfig), Evaluate(null, Noon));
        Assert.Equal(new LockDecision(false, LockReason.NotProvisioned), Evaluate(Config(active: false), Noon));
        Assert.Equal(new LockDecision(false, LockReason.OutsideSchedule),
            Evaluate(Config(windows: [new([3], "15:00", "18:00")]), Noon));
        Assert.Equal(new LockDecision(true, LockReason.Apps), Evaluate(Config(windows: [new([3], "08:00", "18:00")]), Noon));
    }

    [Fact]
    public void Bedtime_locks_even_an_inactive_policy_but_a_parent_override_lifts_it()
    {
        var night = Noon.AddHours(11);   // 23:00
        Assert.Equal(new LockDecision(true, LockReason.Bedtime), Evaluate(Config(active: false, limits: Bedtime), night));
        Assert.Equal(new LockDecision(true, LockReason.Bedtime), Evaluate(Config(limits: Bedtime), night.AddHours(3)));
        Assert.Equal(new LockDecision(false, LockReason.ParentOverride, night.AddMinutes(30)),
            Evaluate(Config(limits: Bedtime), night, overrideUntil: night.AddMinutes(30)));
        Assert.Equal(LockReason.Bedtime, Evaluate(Config(limits: Bedtime), night, overrideUntil: night).Reason);
    }

    [Fact]
    public void A_night_window_belongs_to_the_evenings_day()
    {
        LockEvaluator.TryParse("21:30", out var start);
        LockEvaluator.TryParse("06:00", out var end);
        var friday = new DateTimeOffset(2026, 12, 18, 22, 0, 0, TimeSpan.Zero);
        Assert.True(LockEvaluator.InWindow(friday, [5], start, end));
        Assert.True(LockEvaluator.InWindow(friday.AddHours(5), [5], start, end));          // Saturday 03:00
        Assert.False(LockEvaluator.InWindow(friday.AddHours(-19), [5], start, end));       // Friday 03:00
        Assert.False(LockEvaluator.InWindow(friday.AddHours(-10), [5], start, end));       // Friday 12:00
        Assert.False(LockEvaluator.TryParse("7:5", out _));
    }

    [Fact]
    public void An_unlock_token_unlocks_until_its_expiry_unless_it_starts_over_a_minute_ahead()
    {
        var exp = Noon.AddMinutes(30);
        Assert.Equal(new LockDecision(false, LockReason.Unlocked, exp),
            Evaluate(Config(), Noon, _keys.Sign(TestKeys.Claims("unlock", exp))));
        Assert.Equal(LockReason.Apps,
            Evaluate(Config(), Noon, _keys.Sign(TestKeys.Claims("unlock", exp, Noon.AddMinutes(2)))).Reason);
        Assert.Equal(LockReason.Apps,
            Evaluate(Config(), Noon, _keys.Sign(TestKeys.Claims("playback", exp))).Reason);
    }

    [Fact]
    public void A_malformed_public_key_ignores_the_token_without_throwing()
    {
        var token = _keys.Sign(TestKeys.Claims("unlock", Noon.AddMinutes(30)));
        Assert.Equal(LockReason.Apps, Evaluate(Config(key: "not base64!"), Noon, token).Reason);
        Assert.Equal(LockReason.Apps, Evaluate(Config(key: "AAAA"), Noon, token).Reason);
    }
}
