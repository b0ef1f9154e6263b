using System.Collections.Generic;

namespace TalreLia.Core
{
    /// <summary>
    /// Stabilizes per-frame detections into persistent tracks: each face keeps blurring for
    /// a few frames after it is lost, boxes are smoothed, and faces are matched to tracks
    /// by overlap.
    /// </summary>
    public sealed class FaceTracker
    {
        private const float Smooth = 0.65f;   // weight of the new detection (lower = smoother)
        private const float MatchIou = 0.20f; // IoU needed to link a detection to an existing track
        private const int DriftUpdates = 3;   // keep drifting with last velocity for a few misses
        /// <summary>
        /// For example, after three held misses the box has grown by about 9% in total.
        /// </summary>
        private const float GrowPerMiss = 0.03f; // each held miss widens the box so the blur keeps covering the head as it moves
        private const float MaxGrow = 0.45f;  // cap the widening
        /// <summary>
        /// A track with fewer than 3 hits is held at most 4 frames, so one-off false detections
        /// fade out quickly.
        /// </summary>
        private const int YoungHits = 3;      // fresh tracks get a short hold
        private const int YoungHold = 4;
        private sealed class Track
        {
            public BoxF Box;
            public float Vx, Vy;
            public int Missed;
            public int Hits;
            public float Grown;
        }

        private readonly List<Track> _tracks = new();

        public FaceTracker(int holdFrames) => HoldFrames = System.Math.Max(0, holdFrames);

        public int HoldFrames { get; }
        public int ActiveTracks => _tracks.Count;

        /// <summary>Per-track hold: brand-new tracks die quickly, established ones ride out brief gaps.</summary>
        private int HoldFor(Track t) => t.Hits < YoungHits ? System.Math.Min(HoldFrames, YoungHold) : HoldFrames;

        /// <summary>Feed detections for one frame. Returns the boxes to blur this frame.
        /// Detections below <paramref name="newTrackThreshold"/> never start a new track
        /// but still reinforce an existing one.</summary>
        public IReadOnlyList<BoxF> Update(IReadOnlyList<Detection> detections, float newTrackThreshold = 0f)
        {
            // Pair up all (track, detection) combos above the match threshold, best first,
            // so moderate changes in box size don't spawn a duplicate track.
            var pairs = new List<(float iou, int ti, int di)>();
            for (int ti = 0; ti < _tracks.Count; ti++)
                for (int di = 0; di < detections.Count; di++)
                {
                    float iou = BoxF.IoU(_tracks[ti].Box, detections[di].Box);
                    if (iou >= MatchIou) pairs.Add((iou, ti, di));
                }
            // Pairs are sorted globally by IoU, so the strongest overlap wins and each track and
            // detection is used at most once.
            pairs.Sort((a, b) => b.iou.CompareTo(a.iou));

            var matchedTrack = new bool[_tracks.Count];
            var matchedDet = new bool[detections.Count];
            var output = new List<BoxF>();

            foreach (var (_, ti, di) in pairs)
            {
                if (matchedTrack[ti] || matchedDet[di]) continue;
                matchedTrack[ti] = true;
                matchedDet[di] = true;
                var t = _tracks[ti];
                var next = detections[di].Box;
                // Smooth is 0.65, so the displayed box moves 65% of the way toward the new
                // detection on each frame.
                var smoothed = BoxF.Lerp(t.Box, next, Smooth);
                // velocity estimate (smoothed) for drifting when the face is briefly lost
                t.Vx = t.Vx * 0.5f + (next.CenterX - t.Box.CenterX) * 0.5f;
                t.Vy = t.Vy * 0.5f + (next.CenterY - t.Box.CenterY) * 0.5f;
                t.Box = smoothed;
                t.Missed = 0;
                t.Hits++;
                // Growth is reset on a match, so the widening starts again from nothing after the
                // next loss.
                t.Grown = 0;
                // blur covers both the smoothed box and the fresh detection, so a snap to a
                // new position can't expose an un-blurred sliver for a frame
                output.Add(BoxF.Union(smoothed, next));
            }

            // unmatched tracks keep drifting and are blurred for a few more frames
            for (int ti = 0; ti < _tracks.Count; ti++)
            {
                if (matchedTrack[ti]) continue;
                var t = _tracks[ti];
                t.Missed++;
                // Tracks past their hold are skipped here and removed right after the loop.
                if (t.Missed > HoldFor(t)) continue;
                if (t.Missed <= DriftUpdates)
                {
                    t.Box = t.Box.Offset(t.Vx, t.Vy);
                    // Velocity decays by 40% on each drift step, so a lost face coasts to a stop
                    // rather than sliding on.
                    t.Vx *= 0.6f;
                    t.Vy *= 0.6f;
                }
                // Widen the held box a little each miss so the blur keeps covering the head
                // as it moves, until the per-track cap is reached.
                if (t.Grown < MaxGrow)
                {
                    t.Box = t.Box.Expand(GrowPerMiss);
                    t.Grown += GrowPerMiss;
                }
                output.Add(t.Box);
            }

            // This runs before new tracks are added, so new detections are never removed in the
            // same frame they appear.
            _tracks.RemoveAll(t => t.Missed > HoldFor(t));

            for (int di = 0; di < detections.Count; di++)
            {
                if (matchedDet[di]) continue;
                // Low-score detections can still keep an existing track alive through matching,
                // but they can't create a new one.
                if (detections[di].Score < newTrackThreshold) continue;
                _tracks.Add(new Track { Box = detections[di].Box, Hits = 1 });
                output.Add(detections[di].Box);
            }
            return output;
        }
    }
}
