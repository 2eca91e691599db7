/*
 * Loads DayZ's Steam client library, opens a Steam API session as the DayZ app, and exposes
 * server-list discovery, DLC checks and Workshop subscription and download through native
 * functions looked up by exported symbol name. The constructor must succeed before anything else
 * is used; it keeps the library handle and the utils interface that later lookups and the Workshop
 * session reuse. Server discovery gives Steam a hand-built response object whose callbacks write
 * into a managed state reached through a GCHandle, while the caller's thread pumps
 * SteamAPI_RunCallbacks. Workshop calls poll item flags and async call results in timed loops.
 * Dispose shuts the session down and frees the library.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Blackout.Launcher.Services;

sealed class SteamNative : IDisposable
{
    /// <summary>
    /// Prefixes for flat API exports; each is joined to a method name, so Workshop + "GetItemState"
    /// gives SteamAPI_ISteamUGC_GetItemState.
    /// </summary>
    const string Workshop = "SteamAPI_ISteamUGC_";
    const string Matchmaking = "SteamAPI_ISteamMatchmakingServers_";
    const string Utils = "SteamAPI_ISteamUtils_";
    /// <summary>
    /// Set once by NativeLibrary.Load; every TryResolve lookup and the final Free in Dispose use
    /// this handle.
    /// </summary>
    readonly nint _library;
    /// <summary>
    /// True only while a session opened by Initialize is live; Dispose clears it before shutting
    /// down, so a second Dispose skips SteamAPI_Shutdown.
    /// </summary>
    bool _initialized;
    /// <summary>
    /// Utils interface pointer, also copied into each WorkshopSession for its async call-result
    /// polling.
    /// </summary>
    nint _utils;

    public SteamNative(SteamInstallation install)
    {
        if (!SteamInstallation.IsSteamRunning())
            throw new InvalidOperationException("Open Steam and sign in to load the server list and Workshop mods.");
        _library = NativeLibrary.Load(install.SteamLibrary, typeof(SteamNative).Assembly, DllImportSearchPath.SafeDirectories);
        // Anything that fails after the library is loaded runs Dispose, which shuts down a session
        // that did open and frees the library; the bare throw rethrows the original exception.
        try
        {
            _initialized = Initialize(install.GameDirectory);
            if (!_initialized) throw new InvalidOperationException("Steam could not connect to DayZ. Check that you own DayZ and that Steam is online.");
            // A single version is tried here: 10 is formatted with "000", so the export looked up
            // is SteamAPI_SteamUtils_v010.
            _utils = Interface("SteamAPI_SteamUtils_v", 10);
            // Rejects a session that opened under any app id other than DayZ's.
            if (Resolve<GetAppId>(Utils + "GetAppID")(_utils) != SteamInstallation.AppId)
                throw new InvalidOperationException("Steam did not open a DayZ session.");
            // Versions are tried in the order given, newest first, so SteamAPI_SteamUser_v024 wins
            // over v023 when both are exported.
            var user = Interface("SteamAPI_SteamUser_v", 24, 23, 22, 21);
            // The replace turns the utils prefix into SteamAPI_ISteamUser_; a zero byte means the
            // user is not logged on.
            if (Resolve<IsLoggedOn>(Utils.Replace("Utils", "User") + "BLoggedOn")(user) == 0)
                throw new InvalidOperationException("Sign in to Steam or leave Offline Mode to load DayZ servers and mods.");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Points the working directory and the SteamAppId/SteamGameId variables at DayZ while the init
    /// call runs, then the finally block restores all three even when init throws.
    /// </summary>
    unsafe bool Initialize(string gameDirectory)
    {
        var originalDirectory = Environment.CurrentDirectory;
        // Null when the variable was unset; passing null back at restore removes the variable
        // again.
        var originalAppId = Environment.GetEnvironmentVariable("SteamAppId");
        var originalGameId = Environment.GetEnvironmentVariable("SteamGameId");
        try
        {
            Environment.CurrentDirectory = gameDirectory;
            Environment.SetEnvironmentVariable("SteamAppId", SteamInstallation.AppId.ToString());
            Environment.SetEnvironmentVariable("SteamGameId", SteamInstallation.AppId.ToString());
            // Entry points are tried in order: InitSafe, then Init, both treating a nonzero byte
            // as success, and only then the flat variant.
            if (TryResolve<InitApi>("SteamAPI_InitSafe") is { } safe) return safe() != 0;
            if (TryResolve<InitApi>("SteamAPI_Init") is { } modern) return modern() != 0;
            var legacy = Resolve<InitFlat>("SteamAPI_InitFlat");
            // Buffer for the flat init's message; its contents are never read back.
            var message = stackalloc byte[1024];
            // For this entry point the code treats a zero return as success, the opposite of the
            // two calls above.
            return legacy(message) == 0;
        }
        finally
        {
            Environment.CurrentDirectory = originalDirectory;
            Environment.SetEnvironmentVariable("SteamAppId", originalAppId);
            Environment.SetEnvironmentVariable("SteamGameId", originalGameId);
        }
    }

    /// <summary>
    /// The session resolves its own interface and symbols from this instance and throws if a
    /// required one is missing.
    /// </summary>
    public WorkshopSession OpenWorkshop() => new(this);

    public void Dispose()
    {
        try
        {
            if (_initialized)
            {
                _initialized = false;
                // Shutdown is resolved optionally, so a library without that export still gets
                // freed below.
                TryResolve<VoidCall>("SteamAPI_Shutdown")?.Invoke();
            }
        }
        finally
        {
            if (_library != 0) NativeLibrary.Free(_library);
        }
    }

    public bool IsDlcInstalled(uint appId)
    {
        // Looks up the apps interface (v008) and the export on every call instead of caching them.
        var apps = Interface("SteamAPI_SteamApps_v", 8);
        var installed = Resolve<IsDlcInstalledCall>("SteamAPI_ISteamApps_BIsDlcInstalled");
        return installed(apps, appId) != 0;
    }

    /// <summary>
    /// Returns the first nonzero pointer from prefix plus a three-digit version, in the order
    /// given; a missing export and a zero return are both skipped, and only running out of versions
    /// throws.
    /// </summary>
    nint Interface(string prefix, params int[] versions)
    {
        foreach (var version in versions)
        {
            var getInterface = TryResolve<GetInterface>(prefix + version.ToString("000"));
            var value = getInterface?.Invoke() ?? 0;
            if (value != 0) return value;
        }
        throw new InvalidOperationException("The installed DayZ Steam library does not expose a required interface. Verify DayZ's files in Steam.");
    }

    /// <summary>
    /// Required lookup: a missing symbol becomes an error that names it.
    /// </summary>
    T Resolve<T>(string symbol) where T : Delegate =>
        TryResolve<T>(symbol) ?? throw new InvalidOperationException($"DayZ's Steam library is missing {symbol}. Verify DayZ's files in Steam.");

    T? TryResolve<T>(string symbol) where T : Delegate
    {
        // Returns null rather than throwing when the export is absent; the delegate type must
        // match the native signature, since nothing checks it.
        if (!NativeLibrary.TryGetExport(_library, symbol, out var pointer)) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    // MARK: - Server-list completion

    sealed class DiscoveryState(nint serverApi, GetServerDetails read)
    {
        /// <summary>
        /// Matchmaking interface pointer, passed back to Read for each responding server.
        /// </summary>
        public nint Interface { get; } = serverApi;
        public GetServerDetails Read { get; } = read;
        /// <summary>
        /// Keyed by address key, ignoring case; a later response for the same address replaces the
        /// earlier entry.
        /// </summary>
        public Dictionary<string, ServerInfo> Servers { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Servers not yet reported to progress; DiscoverServers drains it after each pump.
        /// </summary>
        public List<ServerInfo> Pending { get; } = [];
        /// <summary>
        /// Keyed by request handle; only the presence of the query's key is checked, the stored
        /// code is never read.
        /// </summary>
        public Dictionary<nint, int> ResponseCodes { get; } = [];
        /// <summary>
        /// First exception raised inside a callback, rethrown on the caller's thread after cleanup.
        /// </summary>
        public Exception? ServerError { get; set; }
    }

    /// <summary>
    /// Read straight from the pointer GetServerDetails returns, so field order, Pack = 4 and every
    /// fixed buffer size must match the native layout; the limits passed to Text below equal these
    /// buffer lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    unsafe struct GameServerItem
    {
        public ushort ConnectionPort;
        public ushort QueryPort;
        public uint Ip;
        public int Ping;
        public byte Responded;
        public byte DoNotRefresh;
        public fixed byte Folder[32];
        public fixed byte Map[32];
        public fixed byte Description[64];
        public uint AppId;
        public int Players;
        public int Capacity;
        public int Bots;
        public byte Password;
        public byte Secure;
        public uint LastPlayed;
        public int Version;
        public fixed byte Name[64];
        public fixed byte Tags[128];
    }

    /// <summary>
    /// The response object is two pointer slots: the callback table, then the GCHandle as an
    /// IntPtr; this reads the second slot.
    /// </summary>
    unsafe static DiscoveryState? State(nint self)
    {
        if (self == 0) return null;
        var handle = *(nint*)(self + nint.Size);
        // Yields null for a zero handle or a target that is not a DiscoveryState, so callbacks
        // then do nothing.
        return handle == 0 ? null : GCHandle.FromIntPtr(handle).Target as DiscoveryState;
    }

    /// <summary>
    /// Called from native code for each server that answered: the item is read back from Steam
    /// and kept by address. An error is kept for the caller, since nothing may escape.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static unsafe void ServerResponded(nint self, nint request, int index)
    {
        // Declared outside the try so the catch can still record the error.
        DiscoveryState? state = null;
        try
        {
            state = State(self);
            if (state is null) return;
            var item = (GameServerItem*)state.Read(state.Interface, request, index);
            if (item == null) return;
            var ip = item->Ip;
            var address = new ServerAddress($"{ip >> 24}.{(ip >> 16) & 255}.{(ip >> 8) & 255}.{ip & 255}", item->ConnectionPort, item->QueryPort);
            // Description is always empty here; names, maps and tags are cut at their first zero
            // byte.
            var server = new ServerInfo(address, Text(item->Name, 64), Text(item->Map, 32), item->Players, item->Capacity,
                item->Ping, "", Text(item->Tags, 128), item->Password != 0, item->Responded != 0).Normalized();
            state.Servers[address.Key] = server;
            state.Pending.Add(server);
        }
        catch (Exception error)
        {
            // Keeps only the first error; if the state could not be found the error is dropped.
            if (state != null) state.ServerError ??= error;
        }
    }

    /// <summary>
    /// Fills the table's second slot; a failed server is not recorded, so it simply never appears
    /// in the results.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ServerFailed(nint self, nint request, int index)
    {
    }

    /// <summary>
    /// Third table slot: marks the request finished, which the polling loop detects by key.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void ServerComplete(nint self, nint request, int response)
    {
        try
        {
            if (State(self) is { } state) state.ResponseCodes[request] = response;
        }
        catch
        {
            // Native code cannot receive exceptions.
        }
    }

    /// <summary>
    /// Completed is false only when the two-minute limit ran out, since a callback error or
    /// cancellation throws instead of returning.
    /// </summary>
    internal sealed record DiscoveryResult(ServerInfo[] Servers, bool Completed);

    /// <summary>
    /// Asks Steam for DayZ's internet server list through a response object whose first slot is
    /// the callback table and whose second is the state's handle. Callbacks are pumped until the
    /// list completes, the time limit passes or the caller cancels; the request is always
    /// released.
    /// </summary>
    public unsafe DiscoveryResult DiscoverServers(IProgress<ServerInfo[]> progress, CancellationToken cancellationToken)
    {
        var servers = Interface("SteamAPI_SteamMatchmakingServers_v", 2);
        var request = Resolve<RequestServers>(Matchmaking + "RequestInternetServerList");
        var release = Resolve<ServerRequestAction>(Matchmaking + "ReleaseRequest");
        var cancel = Resolve<ServerRequestAction>(Matchmaking + "CancelQuery");
        var pump = Resolve<VoidCall>("SteamAPI_RunCallbacks");
        var state = new DiscoveryState(servers, Resolve<GetServerDetails>(Matchmaking + "GetServerDetails"));
        // Lets the native response object refer to the managed state; freed only after the request
        // is released.
        var handle = GCHandle.Alloc(state);
        // Unmanaged memory is not moved by the GC, so Steam can keep these addresses for the whole
        // request.
        var table = (nint*)NativeMemory.Alloc(3, (nuint)nint.Size);
        var response = (nint*)NativeMemory.Alloc(2, (nuint)nint.Size);
        nint query = 0;
        var completed = false;
        try
        {
            // Slot order must be responded, failed, complete to match the table Steam calls
            // through.
            table[0] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&ServerResponded;
            table[1] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&ServerFailed;
            table[2] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, void>)&ServerComplete;
            response[0] = (nint)table;
            response[1] = GCHandle.ToIntPtr(handle);
            // No filters are passed (null pointer, count 0).
            query = request(servers, SteamInstallation.AppId, 0, 0, (nint)response);
            if (query == 0) throw new InvalidOperationException("Steam could not start the server list request.");
            var started = Stopwatch.StartNew();
            while (!cancellationToken.IsCancellationRequested && started.Elapsed < TimeSpan.FromMinutes(2))
            {
                pump();
                if (state.ServerError != null) break;
                if (state.Pending.Count > 0)
                {
                    // A copied snapshot is reported, so clearing Pending afterwards does not
                    // change what the consumer received.
                    progress.Report(state.Pending.ToArray());
                    state.Pending.Clear();
                }
                completed = state.ResponseCodes.ContainsKey(query);
                if (completed) break;
                // Sleeps up to 50 ms between pumps and wakes early when cancellation is signalled.
                cancellationToken.WaitHandle.WaitOne(50);
            }
            // Reached after cancellation, timeout or a callback error; the running query is
            // stopped before release.
            if (!completed) cancel(servers, query);
        }
        finally
        {
            // Release runs before the table, response and handle are freed, while Steam may still
            // hold their addresses.
            if (query != 0) release(servers, query);
            NativeMemory.Free(response);
            NativeMemory.Free(table);
            handle.Free();
        }
        // A callback error wins over cancellation and keeps its original stack trace.
        if (state.ServerError != null) ExceptionDispatchInfo.Throw(state.ServerError);
        cancellationToken.ThrowIfCancellationRequested();
        return new DiscoveryResult(state.Servers.Values.ToArray(), completed);
    }

    /// <summary>
    /// Decodes at most limit bytes up to the first zero; with no zero the whole span is used, so
    /// "abc" then zeros in a 32-byte buffer gives "abc".
    /// </summary>
    static unsafe string RawUtf8(byte* data, int limit)
    {
        var span = new ReadOnlySpan<byte>(data, limit);
        var end = span.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? span : span[..end]);
    }

    static unsafe string Text(byte* data, int limit) => DayzQuery.Clean(RawUtf8(data, limit));

    // MARK: - Workshop

    internal sealed class WorkshopSession
    {
        /// <summary>
        /// Bit flags from GetItemState; Status and Install test these masks.
        /// </summary>
        const uint Subscribed = 1 << 0;
        const uint Installed = 1 << 2;
        const uint NeedsUpdate = 1 << 3;
        const uint Downloading = 1 << 4;
        const uint DownloadPending = 1 << 5;
        const uint DisabledLocally = 1 << 6;
        /// <summary>
        /// Callback ids passed to GetAPICallResult so it returns the expected result type.
        /// </summary>
        const int SubscribeCallback = 1313;
        const int UnsubscribeCallback = 1315;
        readonly nint _workshop;
        readonly nint _utils;
        readonly RunResult _result;
        readonly IsCallComplete _isComplete;
        readonly ItemState _state;
        readonly InstallInfo _info;
        readonly DownloadInfo _progress;
        readonly SubscribeItem _subscribe;
        /// <summary>
        /// Optional export; when it is missing Unsubscribe sees a zero call and throws.
        /// </summary>
        readonly UnsubscribeItem? _unsubscribe;
        readonly DownloadItem _download;
        readonly VoidCall _pump;

        internal WorkshopSession(SteamNative native)
        {
            // Tries UGC interface versions 023 down to 016; all other lookups here are required
            // except UnsubscribeItem.
            _workshop = native.Interface("SteamAPI_SteamUGC_v", 23, 22, 21, 20, 19, 18, 17, 16);
            _utils = native._utils;
            _state = native.Resolve<ItemState>(Workshop + "GetItemState");
            _info = native.Resolve<InstallInfo>(Workshop + "GetItemInstallInfo");
            _progress = native.Resolve<DownloadInfo>(Workshop + "GetItemDownloadInfo");
            _subscribe = native.Resolve<SubscribeItem>(Workshop + "SubscribeItem");
            _unsubscribe = native.TryResolve<UnsubscribeItem>(Workshop + "UnsubscribeItem");
            _download = native.Resolve<DownloadItem>(Workshop + "DownloadItem");
            _result = native.Resolve<RunResult>(Utils + "GetAPICallResult");
            _isComplete = native.Resolve<IsCallComplete>(Utils + "IsAPICallCompleted");
            _pump = native.Resolve<VoidCall>("SteamAPI_RunCallbacks");
        }

        public uint ReadFlags(ulong id) => _state(_workshop, id);

        /// <summary>
        /// Returns false when not subscribed and not downloading, throws while a download is
        /// underway, and otherwise returns true only after Steam confirms result 1 for this item
        /// within 30 seconds.
        /// </summary>
        public unsafe bool Unsubscribe(ulong id, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var flags = ReadFlags(id);
            if ((flags & Subscribed) == 0)
            {
                if ((flags & (Downloading | DownloadPending)) != 0)
                    throw new InvalidOperationException("Steam is downloading this Workshop item. Try again when the download finishes.");
                return false;
            }

            var call = _unsubscribe?.Invoke(_workshop, id) ?? 0;
            if (call == 0) throw new InvalidOperationException("Steam could not start the Workshop unsubscribe request.");
            var started = Stopwatch.StartNew();
            while (started.Elapsed < TimeSpan.FromSeconds(30))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The failure flag from completion is checked first; GetAPICallResult then
                // overwrites it with its own.
                if (_isComplete(_utils, call, out var apiFailed) != 0)
                {
                    SubscriptionResult callback = default;
                    if (apiFailed != 0 || _result(_utils, call, &callback, sizeof(SubscriptionResult), UnsubscribeCallback, out apiFailed) == 0 ||
                        apiFailed != 0 || callback.Result != 1 || callback.ItemId != id)
                        throw new InvalidOperationException("Steam could not confirm that it unsubscribed from the Workshop item.");
                    return true;
                }
                _pump();
                cancellationToken.WaitHandle.WaitOne(75);
            }
            throw new TimeoutException("Steam did not confirm the Workshop unsubscribe request in time.");
        }

        /// <summary>
        /// Ready only when Installed is set and none of NeedsUpdate, Downloading or
        /// DownloadPending: Subscribed|Installed masks to Installed and takes the folder path,
        /// while Installed|NeedsUpdate does not.
        /// </summary>
        public unsafe WorkshopItem Status(WorkshopMod mod)
        {
            var flags = ReadFlags(mod.Id);
            if ((flags & (Installed | NeedsUpdate | Downloading | DownloadPending)) == Installed)
            {
                var folder = stackalloc byte[4096];
                // The folder must decode, pass IsSafeModPath and exist; otherwise download
                // progress is reported instead.
                if (_info(_workshop, mod.Id, out _, folder, 4096, out _) != 0 &&
                    RawUtf8(folder, 4096) is var path && SteamInstallation.IsSafeModPath(path) && Directory.Exists(path))
                    return new(mod, path, 0, 0);
            }
            // A zero return from download info reports 0 of 0 bytes.
            return _progress(_workshop, mod.Id, out var downloaded, out var total) == 0
                ? new(mod, null, 0, 0) : new(mod, null, downloaded, total);
        }

        /// <summary>
        /// Polls every 650 ms until every mod is ready, starting subscriptions or downloads for the
        /// rest; the 8-minute timer restarts whenever the ready count or summed downloaded bytes
        /// grows.
        /// </summary>
        public WorkshopItem[] Install(IReadOnlyList<WorkshopMod> mods, IProgress<WorkshopItem[]> progress, CancellationToken cancellationToken)
        {
            // Mods whose download was queued or already running; they are not queued again in this
            // call.
            var active = new HashSet<ulong>();
            // Subscription calls still awaiting confirmation, with the time each was queued for
            // the 30-second limit.
            var pending = new Dictionary<ulong, (ulong Call, DateTimeOffset QueuedAt)>();
            var lastCompleted = -1;
            // Starting at -1 makes the first round always count as progress and restart the timer.
            var lastBytes = -1m;
            var stalled = Stopwatch.StartNew();
            while (stalled.Elapsed < TimeSpan.FromMinutes(8))
            {
                cancellationToken.ThrowIfCancellationRequested();
                CompleteSubscriptions(pending, mods);
                var items = mods.Select(Status).ToArray();
                progress.Report(items);
                var completed = items.Count(item => item.Ready);
                if (completed == mods.Count) return items;
                var bytes = items.Sum(item => (decimal)item.Downloaded);
                if (completed > lastCompleted || bytes > lastBytes) stalled.Restart();
                lastCompleted = completed;
                lastBytes = bytes;

                foreach (var item in items.Where(item => !item.Ready))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var id = item.Mod.Id;
                    // Skips mods already handled, so each mod triggers at most one subscribe or
                    // download request.
                    if (active.Contains(id) || pending.ContainsKey(id)) continue;
                    var flags = ReadFlags(id);
                    if ((flags & DisabledLocally) != 0)
                        throw new InvalidOperationException($"Enable {item.Mod.Name} in the DayZ Workshop subscriptions in Steam, then try again.");
                    if ((flags & Subscribed) == 0)
                    {
                        var call = _subscribe(_workshop, id);
                        if (call == 0) throw new InvalidOperationException($"Steam could not subscribe to {item.Mod.Name}.");
                        pending.Add(id, (call, DateTimeOffset.UtcNow));
                    }
                    else
                    {
                        // DownloadItem is only called when Steam is not already downloading; the
                        // last argument 0 asks for normal priority.
                        if ((flags & (Downloading | DownloadPending)) == 0 && _download(_workshop, id, 0) == 0)
                            throw new InvalidOperationException($"Steam could not queue {item.Mod.Name}. Check the Steam Downloads page.");
                        active.Add(id);
                    }
                }
                cancellationToken.WaitHandle.WaitOne(650);
            }
            throw new TimeoutException("Workshop downloads stopped making progress. Check Steam Downloads, then try joining again.");
        }

        /// <summary>
        /// Confirms pending subscriptions, then pumps callbacks once so the next poll sees new
        /// results.
        /// </summary>
        unsafe void CompleteSubscriptions(Dictionary<ulong, (ulong Call, DateTimeOffset QueuedAt)> pending, IReadOnlyList<WorkshopMod> mods)
        {
            // Iterates a copy because entries are removed or replaced during the loop.
            foreach (var (id, value) in pending.ToArray())
            {
                // Once the flags show Subscribed, the entry is removed whatever its call result.
                if ((ReadFlags(id) & Subscribed) != 0) { pending.Remove(id); continue; }
                // A call of 0 marks a result that was already confirmed, so it is not fetched
                // again.
                if (value.Call != 0 && _isComplete(_utils, value.Call, out var apiFailed) != 0)
                {
                    SubscriptionResult result = default;
                    if (apiFailed != 0 || _result(_utils, value.Call, &result, sizeof(SubscriptionResult), SubscribeCallback, out apiFailed) == 0 ||
                        apiFailed != 0 || result.Result != 1 || result.ItemId != id)
                        throw new InvalidOperationException($"Steam could not subscribe to {mods.First(mod => mod.Id == id).Name}.");
                    // SubscribeItem returns the call identifier, not the
                    // subscribed item id. Only the completed callback result
                    // proves ownership, so never persist the call identifier.
                    pending[id] = (0, value.QueuedAt);
                }
                // The limit counts from QueuedAt, so even a confirmed entry throws if the
                // Subscribed flag does not appear within 30 seconds.
                if (DateTimeOffset.UtcNow - value.QueuedAt > TimeSpan.FromSeconds(30))
                    throw new TimeoutException($"Steam did not confirm the subscription to {mods.First(mod => mod.Id == id).Name}.");
            }
            _pump();
        }
    }

    /// <summary>
    /// Each signature must match its native export; byte stands for the native bool and nint for
    /// interface pointers.
    /// </summary>
    delegate nint GetInterface();
    delegate nint RequestServers(nint self, uint appId, nint filters, uint count, nint callback);
    unsafe delegate int InitFlat(byte* message);
    delegate byte InitApi();
    delegate uint GetAppId(nint self);
    delegate byte IsLoggedOn(nint self);
    delegate void VoidCall();
    unsafe delegate byte RunResult(nint self, ulong call, SubscriptionResult* result, int size, int callback, out byte failed);
    delegate byte IsCallComplete(nint self, ulong call, out byte failed);
    delegate byte IsDlcInstalledCall(nint self, uint appId);
    delegate uint ItemState(nint self, ulong id);
    unsafe delegate byte InstallInfo(nint self, ulong id, out ulong size, byte* folder, uint length, out uint timestamp);
    delegate byte DownloadInfo(nint self, ulong id, out ulong downloaded, out ulong total);
    delegate ulong SubscribeItem(nint self, ulong id);
    delegate ulong UnsubscribeItem(nint self, ulong id);
    delegate byte DownloadItem(nint self, ulong id, byte highPriority);
    delegate nint GetServerDetails(nint self, nint request, int index);
    delegate void ServerRequestAction(nint self, nint request);
    /// <summary>
    /// Pack = 8 puts ItemId at offset 8 after the 4-byte Result and 4 padding bytes, so sizeof
    /// gives 16 for GetAPICallResult.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    struct SubscriptionResult { public int Result; public ulong ItemId; }
}
