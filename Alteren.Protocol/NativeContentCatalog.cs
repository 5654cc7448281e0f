/*
 * Wraps a native content catalog handle and turns its raw records into managed values. Open checks
 * the native ABI, encodes the path as UTF-8 and opens the catalog, and the private constructor
 * immediately reads the catalog metadata and hash. A lookup by numeric id or by content key first
 * resolves an entry index natively, then goes through GetEntry, which reads the fixed-size entry
 * info and copies its four text fields. The handle is the only state: zero marks a closed catalog,
 * every lookup checks it first, and Dispose or the finalizer releases it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Alteren.Protocol;

public sealed class NativeContentCatalog : IDisposable
{
    private ulong handle;

    /// <summary>
    /// The handle is stored before anything else runs, so if reading metadata throws, the finalizer
    /// of the partly built object still closes it.
    /// </summary>
    private NativeContentCatalog(ulong nativeHandle)
    {
        handle = nativeHandle;
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.CatalogGetInfo(handle, out var info),
            "read content catalog metadata");
        // The hash is copied with the byte length reported in info, so info has to be read before
        // the hash can be copied.
        Metadata = new NativeContentCatalogMetadata(
            info,
            NativeWorldContentInterop.CopyCatalogHash(
                handle,
                info.HashBytes));
    }

    public NativeContentCatalogMetadata Metadata { get; }

    public static NativeContentCatalog Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) {
            throw new ArgumentException(
                "Content catalog path is required.",
                nameof(path));
        }

        // Runs before the first native call, so no native call is made before the ABI check.
        NativeWorldContentInterop.EnsureAbi();
        var bytes = Encoding.UTF8.GetBytes(path);
        var status = NativeWorldContentInterop.CatalogOpen(
            bytes,
            new UIntPtr((uint)bytes.Length),
            out var handle,
            out var reason);
        // Any nonzero status fails the open. The raw reason is cast to
        // NativeContentCatalogOpenReason, so the message shows the enum name when the value is
        // defined and the bare number otherwise.
        if (status != 0) {
            throw new InvalidDataException(
                "Native content catalog open failed: status=" + status +
                ", reason=" + (NativeContentCatalogOpenReason)reason + ".");
        }
        return new NativeContentCatalog(handle);
    }

    public NativeContentCatalogEntry GetEntry(uint index)
    {
        EnsureOpen();
        NativeWorldContentInterop.ThrowIfError(
            NativeWorldContentInterop.CatalogGetEntry(
                handle,
                index,
                out var info),
            "read content catalog entry");
        // Selectors 1 to 4 are paired in order with the content type, key, display name and game
        // path lengths from info, which is also the order of the entry constructor's parameters.
        return new NativeContentCatalogEntry(
            index,
            info,
            NativeWorldContentInterop.CopyCatalogEntryText(
                handle,
                index,
                1,
                info.ContentTypeBytes),
            NativeWorldContentInterop.CopyCatalogEntryText(
                handle,
                index,
                2,
                info.ContentKeyBytes),
            NativeWorldContentInterop.CopyCatalogEntryText(
                handle,
                index,
                3,
                info.DisplayNameBytes),
            NativeWorldContentInterop.CopyCatalogEntryText(
                handle,
                index,
                4,
                info.GameContentPathBytes));
    }

    public bool TryGet(long id, out NativeContentCatalogEntry entry)
    {
        EnsureOpen();
        var status = NativeWorldContentInterop.CatalogFindId(
            handle,
            id,
            out var index);
        // Status -2 is treated as not found and returns false without an exception; every other
        // status goes to ThrowIfError before the index is used.
        if (status == -2) {
            entry = default;
            return false;
        }
        NativeWorldContentInterop.ThrowIfError(status, "find content entry by id");
        entry = GetEntry(index);
        return true;
    }

    public bool TryGet(string contentKey, out NativeContentCatalogEntry entry)
    {
        // A blank key returns false before EnsureOpen runs, so it returns false even on a disposed
        // catalog instead of throwing ObjectDisposedException.
        if (string.IsNullOrWhiteSpace(contentKey)) {
            entry = default;
            return false;
        }
        EnsureOpen();
        var bytes = Encoding.UTF8.GetBytes(contentKey);
        var status = NativeWorldContentInterop.CatalogFindKey(
            handle,
            bytes,
            new UIntPtr((uint)bytes.Length),
            out var index);
        if (status == -2) {
            entry = default;
            return false;
        }
        NativeWorldContentInterop.ThrowIfError(
            status,
            "find content entry by key");
        entry = GetEntry(index);
        return true;
    }

    /// <summary>
    /// Dispose can be called repeatedly: after the first call the handle is zero and later calls
    /// return at once. Suppressing the finalizer stops a second close.
    /// </summary>
    public void Dispose()
    {
        if (handle == 0) {
            return;
        }
        NativeWorldContentInterop.CatalogClose(handle);
        handle = 0;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only when Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~NativeContentCatalog()
    {
        if (handle != 0) {
            NativeWorldContentInterop.CatalogClose(handle);
        }
    }

    private void EnsureOpen()
    {
        if (handle == 0) {
            throw new ObjectDisposedException(nameof(NativeContentCatalog));
        }
    }
}
