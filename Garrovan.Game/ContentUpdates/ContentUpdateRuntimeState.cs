/*
 * Keeps process-wide status for the startup content-update check and the last remote plan recorded
 * for each manifest channel, all in static members. BeginStartupCheck and CompleteStartupCheck
 * move the two check flags. Completion raises StartupCheckFinished once, until BeginStartupCheck
 * clears the completed flag again. RecordRemotePlan stores an immutable snapshot per channel,
 * replacing any earlier one, and TryGetChannel reads it back with case-insensitive channel
 * matching. Everything is reset at subsystem registration so the static values start clean at each
 * play start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garrovan.Game.ContentUpdates
{
    /// <summary>
    /// Process-local presentation status for optional remote content updates.
    /// It is intentionally not authoritative gameplay state; main menu, HUD,
    /// and diagnostic surfaces can watch it without scene-order coupling.
    /// </summary>
    public static class ContentUpdateRuntimeState
    {
        /// <summary>
        /// Keyed by manifest channel, ignoring case, so "Maps" and "maps" share one snapshot.
        /// </summary>
        private static readonly Dictionary<string, ChannelSnapshot> Channels
            = new Dictionary<string, ChannelSnapshot>(
                StringComparer.OrdinalIgnoreCase);

        public static bool StartupCheckInProgress { get; private set; }
        public static bool StartupCheckCompleted { get; private set; }

        /// <summary>
        /// The event is raised only inside CompleteStartupCheck. A subscriber added after
        /// completion gets no call and should read StartupCheckCompleted instead.
        /// </summary>
        public static event Action StartupCheckFinished;

        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            StartupCheckInProgress = false;
            StartupCheckCompleted = false;
            Channels.Clear();
            // Setting the event to null drops every subscriber left from a previous play session.
            StartupCheckFinished = null;
        }

        public static void BeginStartupCheck()
        {
            StartupCheckInProgress = true;
            // Clearing the completed flag lets the next CompleteStartupCheck raise the event
            // again.
            StartupCheckCompleted = false;
        }

        public static void CompleteStartupCheck()
        {
            // This guard turns repeated completion calls into no-ops, so the event fires at most
            // once per check.
            if (StartupCheckCompleted)
                return;
            StartupCheckInProgress = false;
            StartupCheckCompleted = true;
            StartupCheckFinished?.Invoke();
        }

        public static void RecordRemotePlan(
            string manifestChannel,
            string storageChannel,
            string manifestUrl,
            string remoteVersion,
            uint downloadCount,
            uint deleteCount,
            string trackedFilePath,
            long trackedFileBytes,
            string trackedFileSha256)
        {
            // A blank channel is ignored silently and nothing is recorded.
            if (string.IsNullOrWhiteSpace(manifestChannel))
                return;
            // Null strings are stored as empty so readers need no null checks. ObservedUtc is
            // stamped when the plan is recorded.
            Channels[manifestChannel] = new ChannelSnapshot(
                manifestChannel,
                storageChannel ?? string.Empty,
                manifestUrl ?? string.Empty,
                remoteVersion ?? string.Empty,
                downloadCount,
                deleteCount,
                trackedFilePath ?? string.Empty,
                trackedFileBytes,
                trackedFileSha256 ?? string.Empty,
                DateTime.UtcNow);
        }

        public static bool TryGetChannel(
            string manifestChannel,
            out ChannelSnapshot snapshot)
        {
            // Blank input returns false before the lookup, which also keeps a null key away from
            // the dictionary.
            if (string.IsNullOrWhiteSpace(manifestChannel))
            {
                snapshot = null;
                return false;
            }
            return Channels.TryGetValue(manifestChannel, out snapshot);
        }

        /// <summary>
        /// Immutable view of one recorded plan. Its constructor is internal, so only this assembly
        /// creates snapshots.
        /// </summary>
        public sealed class ChannelSnapshot
        {
            internal ChannelSnapshot(
                string manifestChannel,
                string storageChannel,
                string manifestUrl,
                string remoteVersion,
                uint downloadCount,
                uint deleteCount,
                string trackedFilePath,
                long trackedFileBytes,
                string trackedFileSha256,
                DateTime observedUtc)
            {
                ManifestChannel = manifestChannel;
                StorageChannel = storageChannel;
                ManifestUrl = manifestUrl;
                RemoteVersion = remoteVersion;
                DownloadCount = downloadCount;
                DeleteCount = deleteCount;
                TrackedFilePath = trackedFilePath;
                TrackedFileBytes = trackedFileBytes;
                TrackedFileSha256 = trackedFileSha256;
                ObservedUtc = observedUtc;
            }

            public string ManifestChannel { get; }
            public string StorageChannel { get; }
            public string ManifestUrl { get; }
            public string RemoteVersion { get; }
            public uint DownloadCount { get; }
            public uint DeleteCount { get; }
            public string TrackedFilePath { get; }
            public long TrackedFileBytes { get; }
            public string TrackedFileSha256 { get; }
            public DateTime ObservedUtc { get; }
        }
    }
}
