/*
 * Decides when coach analysis may run and whether a fight has more than two distinct participants,
 * and joins recorded video clips into one continuous virtual timeline. Construction drops clips
 * without a positive wall-clock span. Each clip's length is a duration set through SetDuration,
 * else its media duration, else its wall-clock span. Positions convert between virtual time,
 * positions inside a media file shared by several clips, and Unix-millisecond timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Interop;
using DaldaFen.FightCore;
using DaldaFen.IconCore;
using DaldaFen.Viewer;
using Microsoft.Win32;

namespace DaldaFen.Viewer {
    internal static class SmartCoachAvailability
    {
        public static bool CanAnalyze(bool hasCapture, bool hasFight, bool hasEvents, bool processing, bool quotaAvailable)
            => hasCapture && hasFight && hasEvents && !processing && quotaAvailable;

        /// <summary>
        /// Take(3) stops reading ids once a third distinct one appears; for ids 5, 5, 7, 9 the
        /// result is true.
        /// </summary>
        public static bool HasMoreThanTwoPlayers(IEnumerable<long> participantIds)
            => participantIds.Distinct().Take(3).Count() > 2;
    }

    internal sealed class VirtualVideoTimeline
    {
        private readonly List<PvpVideoSegmentInfo> clips;
        private readonly Dictionary<int, double> durations;

        public VirtualVideoTimeline(IEnumerable<PvpVideoSegmentInfo> source)
        {
            clips = source.Where(clip => clip.EndedAtUnixMs > clip.StartedAtUnixMs).ToList();
            durations = new Dictionary<int, double>();
        }

        public int Count => clips.Count;

        public PvpVideoSegmentInfo this[int index] => clips[index];

        public double Duration(int index)
            => durations.GetValueOrDefault(index, clips[index].MediaDurationMs ?? (clips[index].EndedAtUnixMs - clips[index].StartedAtUnixMs));

        /// <summary>
        /// Sums the lengths of all earlier clips on every call, so index 0 gives 0.
        /// </summary>
        public double Offset(int index) => Enumerable.Range(0, index).Sum(Duration);

        public double Total => Enumerable.Range(0, Count).Sum(Duration);

        public void SetDuration(int index, double duration)
        {
            // A measured length is kept only for clips with no media duration; NaN, infinity, zero
            // or negative values are ignored and the earlier value stays.
            if (!clips[index].MediaDurationMs.HasValue && double.IsFinite(duration) && duration > 0d)
            {
                durations[index] = duration;
            }
        }

        public double ToMediaPosition(int index, double local)
            => clips[index].MediaOffsetMs.GetValueOrDefault() + local;

        public (int Index, double Local) FromMediaPosition(int index, double position)
        {
            // Clips cut from one file share a Path; these walks move to the neighbour whose media
            // offset range holds the position.
            if (clips[index].MediaOffsetMs.HasValue)
            {
                while (index > 0
                    && clips[index - 1].Path == clips[index].Path
                    && position < clips[index].MediaOffsetMs.GetValueOrDefault())
                {
                    index--;
                }

                while (index + 1 < Count
                    && clips[index + 1].Path == clips[index].Path
                    && clips[index + 1].MediaOffsetMs is double nextOffset
                    && position >= nextOffset)
                {
                    index++;
                }
            }

            return (index, Math.Clamp(position - clips[index].MediaOffsetMs.GetValueOrDefault(), 0d, Duration(index)));
        }

        public long TimestampAt(int index, double local)
            => clips[index].StartedAtUnixMs + (long)Math.Round(local * (clips[index].EndedAtUnixMs - clips[index].StartedAtUnixMs) / Duration(index));

        public (int Index, double Local) At(double position)
        {
            if (Count == 0)
            {
                throw new InvalidOperationException("No video clips.");
            }

            position = Math.Clamp(position, 0d, Total);
            for (int i = 0; i < Count; i++)
            {
                double duration = Duration(i);
                // The last clip takes any remainder; for lengths 4000 and 6000, position 5000
                // passes clip 0 and returns (1, 1000).
                if (position < duration || i == Count - 1)
                {
                    return (i, Math.Clamp(position, 0d, duration));
                }

                position -= duration;
            }

            throw new InvalidOperationException("Invalid video timeline.");
        }

        public (int Index, double Local) AtTimestamp(long timestamp)
        {
            if (Count == 0)
            {
                throw new InvalidOperationException("No video clips.");
            }

            for (int i = 0; i < Count; i++)
            {
                // The wall-clock end, as TimestampAt maps it, whatever the media length.
                double end = clips[i].EndedAtUnixMs;
                // A timestamp in a gap before a clip's start clamps to local 0 of that clip.
                if (timestamp < end || i == Count - 1 && timestamp == end)
                {
                    return (i, Math.Clamp((timestamp - clips[i].StartedAtUnixMs) * Duration(i) / (end - clips[i].StartedAtUnixMs), 0d, Duration(i)));
                }
            }

            // Timestamps after the last clip's end map to the end of that clip.
            return (Count - 1, Duration(Count - 1));
        }
    }
}
