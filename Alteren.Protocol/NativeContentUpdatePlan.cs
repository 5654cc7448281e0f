/*
 * Wraps a native content-update plan handle, reading its counts, version and byte totals once at
 * construction and offering lookups of files, downloads and delete paths by index. GetDownload
 * maps a download index to a file index through the native plan, then returns the same record as
 * GetFile. InstallDownload hands one downloaded temporary file to the plan, and Commit finishes
 * it. Every member except Dispose checks the handle first, and Dispose and the finalizer share one
 * release path.
 */
using System;
using System.Text;

namespace Alteren.Protocol
{
    public sealed class NativeContentUpdatePlan : IDisposable
    {
        /// <summary>
        /// Native plan handle; zero means closed, which both EnsureOpen and Dispose test.
        /// </summary>
        private ulong handle;

        internal NativeContentUpdatePlan(ulong nativeHandle)
        {
            // Stored before the info call, so if that call throws, the finalizer still closes the
            // handle.
            handle = nativeHandle;

            NativeContentCore.NativeContentUpdatePlanInfo info;
            NativeContentCore.ThrowIfFailed(
                NativeContentCore.PlanGetInfo(handle, out info),
                "content plan info");

            FileCount = info.FileCount;
            DownloadCount = info.DownloadCount;
            DeleteCount = info.DeleteCount;
            // The version text is copied using the byte length that the info call reported.
            Version = NativeContentCore.CopyPlanText(
                handle,
                NativeContentCore.PlanCopyVersion,
                info.VersionBytes);
            // Native totals are unsigned, so values above long.MaxValue are clamped: 2^63 becomes
            // long.MaxValue instead of wrapping to a negative number under the cast.
            TotalBytes = (long)(info.TotalBytes > long.MaxValue ? long.MaxValue : info.TotalBytes);
            DownloadBytes = (long)(info.DownloadBytes > long.MaxValue ? long.MaxValue : info.DownloadBytes);
            ReclaimBytes = (long)(info.ReclaimBytes > long.MaxValue ? long.MaxValue : info.ReclaimBytes);
        }

        public uint FileCount { get; }
        public uint DownloadCount { get; }
        public uint DeleteCount { get; }
        public string Version { get; }
        public long TotalBytes { get; }
        public long DownloadBytes { get; }
        public long ReclaimBytes { get; }

        public NativeContentUpdateFile GetFile(uint index)
        {
            EnsureOpen();
            NativeContentCore.NativeContentUpdateFileInfo info;
            NativeContentCore.ThrowIfFailed(
                NativeContentCore.PlanGetFileInfo(handle, index, out info),
                "content plan file info");

            string path = NativeContentCore.CopyPlanIndexedText(
                handle,
                index,
                NativeContentCore.PlanCopyFilePath,
                info.PathBytes);
            string sha256 = NativeContentCore.CopyPlanIndexedText(
                handle,
                index,
                NativeContentCore.PlanCopyFileSha256,
                info.Sha256Bytes);

            // Unlike the plan totals in the constructor, one oversized file is an error rather
            // than being clamped.
            if (info.Bytes > long.MaxValue)
            {
                throw new InvalidOperationException("Content file exceeds supported managed size.");
            }

            return new NativeContentUpdateFile(index, (long)info.Bytes, path, sha256);
        }

        public NativeContentUpdateFile GetDownload(uint downloadIndex)
        {
            EnsureOpen();
            uint fileIndex;
            // Download indexes are not file indexes; the native plan maps one to the other.
            NativeContentCore.ThrowIfFailed(
                NativeContentCore.PlanGetDownloadIndex(handle, downloadIndex, out fileIndex),
                "content plan download index");
            return GetFile(fileIndex);
        }

        public string GetDeletePath(uint deleteIndex)
        {
            EnsureOpen();
            return NativeContentCore.CopyPlanIndexedText(
                handle,
                deleteIndex,
                NativeContentCore.PlanCopyDeletePath,
                0);
        }

        public void InstallDownload(uint downloadIndex, string tempPath)
        {
            EnsureOpen();
            if (string.IsNullOrWhiteSpace(tempPath))
            {
                throw new ArgumentException("Temporary download path is required.", "tempPath");
            }

            // The path is passed to native code as UTF-8 bytes.
            byte[] temp = Encoding.UTF8.GetBytes(tempPath);
            NativeContentCore.ThrowIfFailed(
                NativeContentCore.PlanInstallDownload(handle, downloadIndex, temp),
                "content download install");
        }

        public void Commit()
        {
            EnsureOpen();
            NativeContentCore.ThrowIfFailed(NativeContentCore.PlanCommit(handle), "content plan commit");
        }

        public void Dispose()
        {
            ulong value = handle;
            // Cleared before closing, so a repeated Dispose or the finalizer sees zero and does
            // not close the handle again.
            handle = 0;
            if (value != 0)
            {
                NativeContentCore.PlanClose(value);
            }

            GC.SuppressFinalize(this);
        }

        ~NativeContentUpdatePlan()
        {
            Dispose();
        }

        private void EnsureOpen()
        {
            if (handle == 0)
            {
                throw new ObjectDisposedException("NativeContentUpdatePlan");
            }
        }
    }
}
