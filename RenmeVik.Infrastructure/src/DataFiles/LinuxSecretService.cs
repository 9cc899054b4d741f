/*
 * Wraps libsecret's synchronous Secret Service calls so ledger keys can be found, read, stored and
 * deleted in the Linux desktop keyring. Run opens the service, enforces a timeout and hands a
 * short-lived instance to a callback. Inside that callback, WithItems searches entries by an
 * application attribute plus an optional path hash, the static Read and PathHash inspect the
 * returned item pointers, and Store and Delete change entries. The service, the cancellable and
 * the found items are released as soon as the callback that received them returns. Native errors
 * become LedgerFileException, or OperationCanceledException when cancellation caused them.
 */
using System.Runtime.InteropServices;

namespace RenmeVik.Infrastructure.DataFiles;

internal sealed class LinuxSecretService
{
    private const string EncryptedSession = "dh-ietf1024-sha256-aes128-cbc-pkcs7", ApplicationId = "org.fabrikam.LedgerKey.v1", PathAttribute = "ledger-path-sha256";
    private const string SecretNative = "libsecret-1.so.0", GlibNative = "libglib-2.0.so.0", GioNative = "libgio-2.0.so.0", ObjectNative = "libgobject-2.0.so.0";
    /// <summary>
    /// Bit flags passed to libsecret: with readSecrets a search uses 2 | 4 | 8 = 14, otherwise 2,
    /// and opening the service uses 2 or 0.
    /// </summary>
    private const int OpenSession = 2, SearchAll = 2, SearchUnlock = 4, SearchLoadSecrets = 8;
    /// <summary>
    /// Borrowed from Run and valid only while Run's callback executes, so an instance must not be
    /// kept after the callback returns.
    /// </summary>
    private readonly nint service, cancellable;
    private readonly CancellationToken token;
    private LinuxSecretService(nint service, nint cancellable, CancellationToken token) { this.service = service; this.cancellable = cancellable; this.token = token; }

    internal static T Run<T>(bool readSecrets, CancellationToken ct, Func<LinuxSecretService, T> action)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Reading secrets gets 90 seconds and other work gets 5; because the caller's token is
        // linked, either a caller cancel or the timeout stops the work.
        linked.CancelAfter(TimeSpan.FromSeconds(readSecrets ? 90 : 5));
        // Missing native libraries surface as DllNotFoundException or EntryPointNotFoundException
        // on the first P/Invoke and are mapped to a message pointing to portable key files. A
        // cancellation the caller did not request can only come from the timeout, so it is
        // reported as an unresponsive keyring.
        try
        {
            nint handle = g_cancellable_new();
            try
            {
                // Cancelling the linked token cancels the native GCancellable, which makes a
                // blocking libsecret call return with an error. The registration is disposed
                // before the outer finally releases the handle, so the callback cannot reach a
                // freed object.
                using var registration = linked.Token.Register(() => g_cancellable_cancel(handle));
                nint service = secret_service_get_sync(readSecrets ? OpenSession : 0, handle, out nint error);
                try
                {
                    // Checked before the zero test so that a returned GError is freed and a
                    // timeout surfaces as cancellation rather than as the unreachable-keyring
                    // message.
                    CheckError(error, linked.Token);
                    if (service == 0) throw new LedgerFileException("Der Desktop-Schlüsselbund ist nicht erreichbar.");
                    // When secrets are read, the session must report exactly the EncryptedSession
                    // algorithm; any other session is rejected before the callback runs.
                    if (readSecrets && Marshal.PtrToStringUTF8(secret_service_get_session_algorithms(service)) != EncryptedSession)
                        throw new LedgerFileException("Der Desktop-Schlüsselbund bietet keine verschlüsselte Schlüsselübertragung an.");
                    return action(new LinuxSecretService(service, handle, linked.Token));
                }
                finally { if (service != 0) g_object_unref(service); }
            }
            finally { g_object_unref(handle); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { throw new LedgerFileException("Die Schlüsselablage benötigt libsecret und einen Desktop-Schlüsselbund. Eine portable Schlüsseldatei kann direkt geöffnet werden."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new LedgerFileException("Der Desktop-Schlüsselbund hat nicht rechtzeitig geantwortet. Prüfe, ob er entsperrt ist."); }
    }

    internal T WithItems<T>(string pathHash, bool readSecrets, Func<IReadOnlyList<nint>, T> action)
    {
        nint attributes = CreateAttributes(pathHash);
        try
        {
            // With readSecrets the search also unlocks matching items and loads their secrets,
            // which Read depends on.
            int flags = SearchAll | (readSecrets ? SearchUnlock | SearchLoadSecrets : 0);
            nint list = secret_service_search_sync(service, 0, attributes, flags, cancellable, out nint error);
            try
            {
                CheckError(error, token);
                var items = new List<nint>();
                // Walks the GList by hand: each node holds its data pointer at offset 0 and the
                // next-node pointer one pointer size later, so items are collected in list order.
                for (nint node = list; node != 0; node = Marshal.ReadIntPtr(node, IntPtr.Size)) items.Add(Marshal.ReadIntPtr(node));
                // The list owns the item pointers and unrefs every item after action returns, so
                // they must not be used outside action.
                return action(items);
            }
            finally { if (list != 0) g_list_free_full(list, Glib.Value.UnrefObject); }
        }
        finally { g_hash_table_unref(attributes); }
    }

    /// <summary>
    /// Returns null when the item has no attribute table or lacks the path attribute, because a
    /// zero lookup result converts to null; the string is copied before the table is released.
    /// </summary>
    internal static string? PathHash(nint item)
    {
        nint attributes = secret_item_get_attributes(item);
        if (attributes == 0) return null;
        try { return Marshal.PtrToStringUTF8(g_hash_table_lookup(attributes, PathAttribute)); }
        finally { g_hash_table_unref(attributes); }
    }

    /// <summary>
    /// Needs an item found with readSecrets, otherwise no secret is loaded and this throws. Sizes
    /// from 34 to 16384 bytes are accepted: a 33-byte value throws InvalidDataException, while a
    /// 34-byte one is copied into a managed array before the native value is released.
    /// </summary>
    internal static byte[] Read(nint item)
    {
        nint value = secret_item_get_secret(item);
        if (value == 0) throw new LedgerFileException("Der Desktop-Schlüsselbund konnte den Eintrag nicht entsperren.");
        try
        {
            nint bytes = secret_value_get(value, out nuint length);
            if (bytes == 0 || length is < 34 or > 16384) throw new InvalidDataException("Der Schlüsselbundeintrag hat eine ungültige Größe.");
            var result = new byte[(int)length];
            Marshal.Copy(bytes, result, 0, result.Length);
            return result;
        }
        finally { secret_value_unref(value); }
    }

    /// <summary>
    /// An existing item gets its secret replaced in place and keeps its attributes. Otherwise a new
    /// item is created in the default collection (collection 0), tagged with the application and
    /// path hash under a fixed label.
    /// </summary>
    internal void Store(string pathHash, nint existing, byte[] payload)
    {
        nint value = secret_value_new(payload, payload.Length, "application/octet-stream");
        if (value == 0) throw new LedgerFileException("Der Desktop-Schlüsselbund konnte den Eintrag nicht vorbereiten.");
        try
        {
            if (existing != 0) { RequireSuccess(secret_item_set_secret_sync(existing, value, cancellable, out nint error), error); return; }
            nint attributes = CreateAttributes(pathHash);
            try
            {
                const string label = "Fabrikam-Buchhaltungsschlüssel";
                RequireSuccess(secret_service_store_sync(service, 0, attributes, 0, label, value, cancellable, out nint error), error);
            }
            finally { g_hash_table_unref(attributes); }
        }
        finally { secret_value_unref(value); }
    }

    /// <summary>
    /// The deleted item is still released later by the list that WithItems frees.
    /// </summary>
    internal void Delete(nint item) => RequireSuccess(secret_item_delete_sync(item, cancellable, out nint error), error);

    /// <summary>
    /// The GError is checked first so that it is freed and mapped; a zero result without an error
    /// still counts as failure.
    /// </summary>
    private void RequireSuccess(int result, nint error)
    {
        CheckError(error, token);
        if (result == 0) throw new LedgerFileException("Der Desktop-Schlüsselbund hat den Vorgang nicht bestätigt.");
    }

    /// <summary>
    /// Frees the GError before throwing. If the token is already cancelled, the error is treated as
    /// a result of that cancellation and thrown as OperationCanceledException, which Run turns into
    /// the timeout message or passes through when the caller cancelled.
    /// </summary>
    private static void CheckError(nint error, CancellationToken ct)
    {
        if (error == 0) return;
        g_error_free(error);
        ct.ThrowIfCancellationRequested();
        throw new LedgerFileException("Der Desktop-Schlüsselbund ist nicht erreichbar oder hat den Zugriff abgewiesen. Eine portable Schlüsseldatei kann direkt geöffnet werden.");
    }

    /// <summary>
    /// Keys and values are g_strdup copies that the table frees with g_free, so one
    /// g_hash_table_unref releases everything. A null hash yields a table that matches every entry
    /// of this application.
    /// </summary>
    private static nint CreateAttributes(string? pathHash)
    {
        var glib = Glib.Value;
        nint attributes = g_hash_table_new_full(glib.StringHash, glib.StringEqual, glib.Free, glib.Free);
        g_hash_table_insert(attributes, g_strdup("application"), g_strdup(ApplicationId));
        if (pathHash is not null) g_hash_table_insert(attributes, g_strdup(PathAttribute), g_strdup(pathHash));
        return attributes;
    }

    [DllImport(SecretNative, EntryPoint = "secret_service_get_sync")] private static extern nint secret_service_get_sync(int flags, nint cancellable, out nint error);
    [DllImport(SecretNative, EntryPoint = "secret_service_get_session_algorithms")] private static extern nint secret_service_get_session_algorithms(nint service);
    [DllImport(SecretNative, EntryPoint = "secret_service_search_sync")] private static extern nint secret_service_search_sync(nint service, nint schema, nint attributes, int flags, nint cancellable, out nint error);
    [DllImport(SecretNative, EntryPoint = "secret_service_store_sync")] private static extern int secret_service_store_sync(nint service, nint schema, nint attributes, nint collection, [MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint value, nint cancellable, out nint error);
    [DllImport(SecretNative, EntryPoint = "secret_item_get_attributes")] private static extern nint secret_item_get_attributes(nint item);
    [DllImport(SecretNative, EntryPoint = "secret_item_get_secret")] private static extern nint secret_item_get_secret(nint item);
    [DllImport(SecretNative, EntryPoint = "secret_item_set_secret_sync")] private static extern int secret_item_set_secret_sync(nint item, nint value, nint cancellable, out nint error);
    [DllImport(SecretNative, EntryPoint = "secret_item_delete_sync")] private static extern int secret_item_delete_sync(nint item, nint cancellable, out nint error);
    [DllImport(SecretNative, EntryPoint = "secret_value_new")] private static extern nint secret_value_new([In] byte[] bytes, nint length, [MarshalAs(UnmanagedType.LPUTF8Str)] string contentType);
    [DllImport(SecretNative, EntryPoint = "secret_value_get")] private static extern nint secret_value_get(nint value, out nuint length);
    [DllImport(SecretNative, EntryPoint = "secret_value_unref")] private static extern void secret_value_unref(nint value);
    [DllImport(GioNative, EntryPoint = "g_cancellable_new")] private static extern nint g_cancellable_new();
    [DllImport(GioNative, EntryPoint = "g_cancellable_cancel")] private static extern void g_cancellable_cancel(nint cancellable);
    [DllImport(ObjectNative, EntryPoint = "g_object_unref")] private static extern void g_object_unref(nint instance);
    [DllImport(GlibNative, EntryPoint = "g_error_free")] private static extern void g_error_free(nint error);
    [DllImport(GlibNative, EntryPoint = "g_hash_table_new_full")] private static extern nint g_hash_table_new_full(nint hash, nint equality, nint destroyKey, nint destroyValue);
    [DllImport(GlibNative, EntryPoint = "g_hash_table_insert")] private static extern int g_hash_table_insert(nint table, nint key, nint value);
    [DllImport(GlibNative, EntryPoint = "g_hash_table_lookup")] private static extern nint g_hash_table_lookup(nint table, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(GlibNative, EntryPoint = "g_hash_table_unref")] private static extern void g_hash_table_unref(nint table);
    [DllImport(GlibNative, EntryPoint = "g_list_free_full")] private static extern void g_list_free_full(nint list, nint free);
    [DllImport(GlibNative, EntryPoint = "g_strdup")] private static extern nint g_strdup([MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    private sealed record GlibFunctions(nint StringHash, nint StringEqual, nint Free, nint UnrefObject);
    /// <summary>
    /// Function pointers that the hash table and list calls need as callbacks; DllImport cannot
    /// supply addresses, so the exports are resolved once through NativeLibrary on first use.
    /// </summary>
    private static readonly Lazy<GlibFunctions> Glib = new(static () =>
    {
        nint glib = NativeLibrary.Load(GlibNative), gobject = NativeLibrary.Load(ObjectNative);
        return new GlibFunctions(NativeLibrary.GetExport(glib, "g_str_hash"), NativeLibrary.GetExport(glib, "g_str_equal"), NativeLibrary.GetExport(glib, "g_free"), NativeLibrary.GetExport(gobject, "g_object_unref"));
    });
}
