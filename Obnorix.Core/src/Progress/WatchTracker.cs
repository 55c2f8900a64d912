using System.Collections.Generic;
using System.Linq;

namespace Obnorix.Core.Progress
{
    public sealed class WatchTracker
    {
        // A jump is never counted as watched, and forward continuity across a jump detaches.
        private const double MaxForwardStep = 3.5;

        /// <summary>The share of a lesson to watch when the lesson names none.</summary>
        public const double DefaultRequiredRatio = 0.9;

        /// <summary>
        /// Each entry is a closed [start, end] pair in the player's position units, waiting to be
        /// handed out by Take.
        /// </summary>
        private readonly List<double[]> _pending = new();
        private double? _segStart;
        private double _last;

        public void OnTime(double position, bool playing)
        {
            // Pausing ends the current stretch; the position is still recorded so the next playing
            // tick compares against it.
            if (!playing) { CloseSegment(); _last = position; return; }
            // A 0.5 backward tolerance lets small player jitter stay continuous; a larger rewind
            // or a step over 3.5 starts a new segment, e.g. 10 to 13 continues, 10 to 14 does not.
            if (_segStart is null) _segStart = position;
            else if (position < _last - 0.5 || position > _last + MaxForwardStep)
            {                                   // a jump: not watched, and not continuous with before
                CloseSegment();
                _segStart = position;
            }
            _last = position;
        }

        /// <summary>True when Take would return something: a closed segment, or an open one that has grown.</summary>
        public bool HasPending => _pending.Count > 0 || (_segStart is { } s && _last > s);

        /// <summary>Closed segments, from everything heard so far.</summary>
        public List<double[]> Take()
        {
            // An open segment is split at the last position rather than closed, so playback that
            // continues keeps extending from there without overlap.
            if (_segStart is { } s && _last > s) { _pending.Add(new[] { s, _last }); _segStart = _last; }
            var taken = _pending.ToList();
            _pending.Clear();
            return taken;
        }

        /// <summary>A segment whose start == end carries no watched time, so it is never kept.</summary>
        private void CloseSegment()
        {
            if (_segStart is { } s && _last > s) _pending.Add(new[] { s, _last });
            _segStart = null;
        }
    }
}
