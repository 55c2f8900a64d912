namespace Obnorix.Core.Lock;

/// <summary>
/// Only Unlocked and ParentOverride name an unlocked state; every other reason keeps the device
/// locked.
/// </summary>
public enum LockReason
{
    NotPaired,
    PolicyInactive,
    OutsideSchedule,
    Unlocked,
    ParentOverride,
    Bedtime,
    Locked,
}
