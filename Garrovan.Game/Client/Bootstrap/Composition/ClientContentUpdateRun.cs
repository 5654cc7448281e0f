/*
 * Begin creates a host object that survives scene loads and starts Run as a coroutine. Run updates
 * the channels one after another by yielding to UpdateChannel, which in turn yields to Fetch for
 * the manifest and then for each planned download. C# forbids yield return inside a try that has a
 * catch, so each native call sits in its own small try, and every error travels back through fail
 * callbacks instead of exceptions. After the last channel the host destroys itself and reports the
 * first error, or null.
 */
using System;
using System.Collections;
using System.IO;
using Alteren.Protocol;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.ContentUpdates;
using UnityEngine;
using UnityEngine.Networking;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// The startup content update: for the resources channel and the location's map channel it
    /// fetches the manifest, lets the native plan decide what to download, downloads each file
    /// beside its place, installs it through the plan (which refuses a wrong size or SHA-256) and
    /// commits. Each plan is recorded in ContentUpdateRuntimeState. A failed channel keeps its
    /// installed content; the first failure is handed to <c>finished</c> (null when all succeeded).
    /// </summary>
    internal sealed class ClientContentUpdateRun : MonoBehaviour
    {
        public const string ResourcesChannel = "resources";
        /// <summary>Manifest channel of every location's map; its files are stored per location.</summary>
        public const string MapsChannel = "maps";

        /// <summary>
        /// The host object destroys itself at the end of Run, just before finished is invoked.
        /// </summary>
        public static void Begin(ContentUpdateStartupConfiguration configuration, Action<string> finished)
        {
            var host = new GameObject(nameof(ClientContentUpdateRun));
            DontDestroyOnLoad(host);
            var run = host.AddComponent<ClientContentUpdateRun>();
            run.StartCoroutine(run.Run(configuration, finished));
        }

        private IEnumerator Run(ContentUpdateStartupConfiguration configuration, Action<string> finished)
        {
            string failure = null;
            // Maps are planned under the shared manifest channel name but stored under this
            // location's own channel, so each location's files stay apart.
            string mapChannel = ContentUpdatePaths.MapChannel(configuration.LocationId);
            var channels = new[]
            {
                (ResourcesChannel, ResourcesChannel, configuration.ResourcesManifestUrl),
                (MapsChannel, mapChannel, configuration.MapManifestUrl),
            };
            foreach (var (manifestChannel, storageChannel, url) in channels)
            {
                // A blank URL skips the channel without counting as a failure. If both URLs are
                // blank, finished receives null.
                if (string.IsNullOrWhiteSpace(url)) continue;
                string error = null;
                yield return UpdateChannel(
                    manifestChannel,
                    storageChannel,
                    url,
                    configuration.RequestTimeoutSeconds,
                    e => error = e);
                if (error == null) continue;
                Debug.LogWarning("Content update of " + manifestChannel + " failed: " + error);
                // ??= keeps only the first failure; later channels are still attempted and logged.
                // For example, if both resources and maps fail, finished receives only "resources:
                // …".
                failure ??= manifestChannel + ": " + error;
            }
            Destroy(gameObject);
            finished?.Invoke(failure);
        }

        private static IEnumerator UpdateChannel(
            string manifestChannel,
            string storageChannel,
            string url,
            int timeoutSeconds,
            Action<string> fail)
        {
            byte[] manifest = null;
            // On error Fetch calls fail and leaves manifest null, and the null check below is what
            // ends the channel.
            yield return Fetch(url, timeoutSeconds, bytes => manifest = bytes, fail);
            if (manifest == null) yield break;

            NativeContentUpdatePlan plan;
            try
            {
                plan = NativeContentCore.CreateUpdatePlan(
                    manifest,
                    manifestChannel,
                    ContentUpdatePaths.ChannelRoot(storageChannel),
                    out _);
                Record(plan, manifestChannel, storageChannel, url);
            }
            catch (Exception exception)
            {
                fail(exception.Message);
                yield break;
            }

            // The using disposes the plan on every exit from this block, including each yield
            // break below.
            using (plan)
            {
                for (uint download = 0; download < plan.DownloadCount; download++)
                {
                    var file = plan.GetDownload(download);
                    byte[] data = null;
                    yield return Fetch(
                        new Uri(new Uri(url), file.Path).AbsoluteUri,
                        timeoutSeconds,
                        bytes => data = bytes,
                        fail);
                    if (data == null) yield break;
                    // The temporary copy lives at the target path plus ".download", inside the
                    // storage channel's root.
                    var temp = ContentUpdatePaths.FilePath(storageChannel, file.Path + ".download");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(temp));
                        File.WriteAllBytes(temp, data);
                        plan.InstallDownload(download, temp);
                    }
                    catch (Exception exception)
                    {
                        fail(file.Path + ": " + exception.Message);
                        yield break;
                    }
                    finally
                    {
                        // The temporary copy is deleted whether the install succeeded or threw, so
                        // no ".download" file outlasts its loop iteration.
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
                // Commit is reached only after every download installed; any earlier yield break
                // skips it.
                try { plan.Commit(); }
                catch (Exception exception) { fail(exception.Message); }
            }
        }

        /// <summary>
        /// The plan's version and counts, with the surface bundle's entry when the manifest has one.
        /// </summary>
        private static void Record(
            NativeContentUpdatePlan plan,
            string manifestChannel,
            string storageChannel,
            string url)
        {
            // tracked stays default when no file has that name, so RecordRemotePlan then receives
            // default path, size and hash. If several files match, the last one wins.
            NativeContentUpdateFile tracked = default;
            for (uint index = 0; index < plan.FileCount; index++)
            {
                var file = plan.GetFile(index);
                if (file.Path == ContentPackNames.SurfacePresentationBundle) tracked = file;
            }
            ContentUpdateRuntimeState.RecordRemotePlan(manifestChannel, storageChannel, url, plan.Version,
                plan.DownloadCount, plan.DeleteCount, tracked.Path, tracked.Bytes, tracked.Sha256);
        }

        private static IEnumerator Fetch(
            string url,
            int timeoutSeconds,
            Action<byte[]> received,
            Action<string> fail)
        {
            using var request = UnityWebRequest.Get(url);
            // Zero or a negative value leaves UnityWebRequest's timeout at its default, which is
            // no timeout.
            if (timeoutSeconds > 0) request.timeout = timeoutSeconds;
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                // A successful response with no body becomes an empty array rather than null, so
                // callers count it as received, not failed.
                received(request.downloadHandler.data ?? Array.Empty<byte>());
            }
            else
            {
                fail(url + ": " + request.error);
            }
        }
    }
}
