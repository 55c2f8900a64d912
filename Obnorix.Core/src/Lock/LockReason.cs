namespace Obnorix.Core.Lock
{
    /// <summary>Why the device is in the state it's in. A value, not a string, so a typo can't
    /// ship a notice that says something else.</summary>
    public enum LockReason
    {
        /// <summary>No configuration yet.</summary>
        NoConfig,
        /// <summary>The policy is not active.</summary>
        NotProvisioned,
        /// <summary>Outside every declared schedule window.</summary>
        OutsideSchedule,
        /// <summary>A valid parent override is in force.</summary>
        ParentOverride,
        /// <summary>A valid, unexpired unlock token is relaxing the current lock.</summary>
        Unlocked,
        /// <summary>A bedtime limit is in force — wins over the schedule.</summary>
        Bedtime,
        /// <summary>The default locked state: only allowed apps may run.</summary>
        Apps,
        NotPaired,
        PolicyInactive,
        Locked,
    }
}
