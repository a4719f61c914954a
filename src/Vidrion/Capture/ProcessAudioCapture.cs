/*
 * Captures the audio played by a target process and its children, or all audio except that tree,
 * through WASAPI process loopback, and delivers it as 48 kHz stereo 16-bit frames. CreateAsync
 * activates a loopback IAudioClient, whose result comes back through the COM callback in
 * CompletionHandler, then initializes it for event-driven shared-mode capture and fetches the
 * capture client. Start launches a dedicated MTA thread that arms the event and starts the stream,
 * and the caller stays blocked until that succeeds or fails. The loop drains every pending packet
 * on each wake, raising DataAvailable per packet and Tick once per pass, and releases the COM
 * objects itself when it exits.
 */
using System.Runtime.InteropServices;

namespace Vidrion.Capture;

/// <summary>
/// Capture audio par boucle de processus (WASAPI).
/// Arborescence : ce que joue le processus cible et ses enfants.
/// Hors arborescence : tout l'audio sauf celui du processus et de ses enfants.
/// Nécessite Windows 10 2004 ou plus récent.
/// </summary>
public sealed partial class ProcessAudioCapture : IDisposable
{
    /// <summary>
    /// These describe both the format requested from Initialize and the layout handed to
    /// DataAvailable: 2 channels × 2 bytes gives 4 bytes per frame, so one second is 48,000 × 4 =
    /// 192,000 bytes.
    /// </summary>
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int BytesPerFrame = 4;   // int16 stéréo

    /// <summary>
    /// frames counts stereo frames, not bytes or samples; data points into the service buffer,
    /// which is handed back by ReleaseBuffer right after the handler returns, so it must be
    /// consumed or copied during the call.
    /// </summary>
    public delegate void DataHandler(IntPtr data, int frames);

    /// <summary>
    /// data == nint.Zero signifie « silence » : l'avance temporelle doit
    /// tout de même être respectée côté encodeur.
    /// </summary>
    public event DataHandler? DataAvailable;
    /// <summary>
    /// Raised after each pass of the loop, including passes where the 20 ms wait timed out with no
    /// packet, so it keeps firing roughly every 20 ms even while nothing plays.
    /// </summary>
    public event Action? Tick;

    /// <summary>Erreur fatale de la boucle de capture (flux coupé en cours d'enregistrement).</summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// Both COM objects belong to this instance and are released by the capture thread through
    /// Release, either on a failed start or when the loop ends.
    /// </summary>
    private readonly IAudioClient _client;
    private readonly IAudioCaptureClient _capture;
    /// <summary>
    /// Signalled by the audio service when a packet is ready, and by Stop to wake the loop without
    /// waiting out its timeout.
    /// </summary>
    private readonly AutoResetEvent _event = new(false);
    private Thread? _thread;
    /// <summary>
    /// Written from the caller's thread in Stop and read by the capture thread, hence volatile.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Loopback makes the client capture rather than render, event callback makes the service
    /// signal _event, and the last two let the service convert to the requested PCM format.
    /// </summary>
    private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    private const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
    private const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
    private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;

    private ProcessAudioCapture(IAudioClient client, IAudioCaptureClient capture)
    {
        _client = client;
        _capture = capture;
    }

    /// <summary>
    /// Runs on the thread pool; any failing HRESULT during activation, Initialize or GetService
    /// surfaces as a faulted task carrying a COMException.
    /// </summary>
    public static Task<ProcessAudioCapture> CreateAsync(uint processId, bool excludeTree)
    {
        return Task.Run(async () =>
        {
            var client = await ActivateAsync(processId, excludeTree);

            // Le format passé à Initialize ne sert qu'à typer les paquets que
            // le service renverra ; la conversion 48 kHz stéréo 16 bits se fait
            // dans le mixeur du service, quel que soit l'audio du client.
            var fmt = new WAVEFORMATEX
            {
                wFormatTag = 1, // PCM
                nChannels = Channels,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = 16,
                nBlockAlign = BytesPerFrame,
                nAvgBytesPerSec = SampleRate * BytesPerFrame,
                cbSize = 0,
            };
            // Initialize takes a pointer, so the format is copied to unmanaged memory and freed in
            // finally once the call returns, whether it succeeded or not.
            IntPtr pFmt = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEFORMATEX>());
            try
            {
                Marshal.StructureToPtr(fmt, pFmt, false);
                uint flags = AUDCLNT_STREAMFLAGS_LOOPBACK
                             | AUDCLNT_STREAMFLAGS_EVENTCALLBACK
                             | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY
                             | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM;
                // Share mode 0 is shared mode; the buffer duration is in 100 ns units, so
                // 2,000,000 asks for 200 ms, and no session GUID is given.
                Check(client.Initialize(0, flags, 2_000_000, 0, pFmt, IntPtr.Zero), "IAudioClient.Initialize");
            }
            finally { Marshal.FreeHGlobal(pFmt); }

            var iid = typeof(IAudioCaptureClient).GUID;
            Check(client.GetService(ref iid, out object svc), "IAudioClient.GetService");
            return new ProcessAudioCapture(client, (IAudioCaptureClient)svc);
        });
    }

    /// <summary>
    /// Blocks until the capture thread has armed the event and started the stream; if either step
    /// fails, the exception is rethrown here and the COM objects are already released.
    /// </summary>
    public void Start()
    {
        _running = true;
        var started = new TaskCompletionSource();
        _thread = new Thread(() => Loop(started)) { IsBackground = true, Name = "Capture audio", Priority = ThreadPriority.AboveNormal };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        started.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Clearing _running and setting the event wakes the loop at once; the join waits at most 2 s.
    /// With no thread started, only the flag and event change.
    /// </summary>
    public void Stop()
    {
        _running = false;
        _event.Set();
        _thread?.Join(2000);
        _thread = null;
    }

    private void Loop(TaskCompletionSource started)
    {
        try
        {
            // The raw handle stays valid because _event is disposed only after Stop has joined
            // this thread.
            Check(_client.SetEventHandle(_event.SafeWaitHandle!.DangerousGetHandle()), "SetEventHandle");
            Check(_client.Start(), "IAudioClient.Start");
        }
        catch (Exception ex)
        {
            // A startup failure goes back to Start through the completion source, not through
            // Failed.
            _running = false;
            Release();
            started.SetException(ex);
            return;
        }
        started.SetResult();

        try
        {
            while (_running)
            {
                // The timeout is harmless: on wake the packet loop simply finds nothing and Tick
                // still fires.
                _event.WaitOne(20);
                if (!_running) break;
                while (true)
                {
                    Check(_capture.GetNextPacketSize(out uint packet), "GetNextPacketSize");
                    // A size of 0 means the queue is drained, ending this pass.
                    if (packet == 0) break;
                    Check(_capture.GetBuffer(out IntPtr data, out uint frames, out uint flags, out _, out _), "GetBuffer");
                    bool silent = (flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0;
                    // Silent packets still report their frame count, so time keeps advancing on
                    // the consumer side.
                    if (frames > 0)
                        DataAvailable?.Invoke(silent ? IntPtr.Zero : data, (int)frames);
                    // Returns exactly the frames obtained from GetBuffer; this has to follow the
                    // handler because data points into that packet.
                    _capture.ReleaseBuffer(frames);
                }
                Tick?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // A mid-stream failure is reported on the capture thread; finally then stops and
            // releases the client, so a later Stop only joins a finished thread.
            _running = false;
            Failed?.Invoke(ex);
        }
        finally
        {
            // Errors from Stop are swallowed so that Release still runs.
            try { _client.Stop(); } catch { }
            Release();
        }
    }

    private void Release()
    {
        // Each release is guarded separately so one failing does not skip the other.
        try { Marshal.ReleaseComObject(_capture); } catch { }
        try { Marshal.ReleaseComObject(_client); } catch { }
    }

    public void Dispose()
    {
        Stop();
        _event.Dispose();
    }

    // -------- Activation AUDIOCLIENT_ACTIVATION_PARAMS --------

    [StructLayout(LayoutKind.Sequential)]
    private struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        /// <summary>
        /// Field order and sizes follow the native structure because it is copied byte for byte
        /// into the activation blob.
        /// </summary>
        public int ActivationType;       // 1 = PROCESS_LOOPBACK
        public uint TargetProcessId;
        public int ProcessLoopbackMode;  // 0 = include tree, 1 = exclude tree
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception thrown synchronously here; the
    /// activated interface itself arrives later through the completion handler.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(
            out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// Reçoit le résultat de l'activation. L'objet est agile (IAgileObject) :
    /// le rappel peut arriver sur n'importe quel thread.
    /// </summary>
    [ComVisible(true)]
    public sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps ActivateAsync's continuation off the COM callback
        /// thread.
        /// </summary>
        private readonly TaskCompletionSource<IAudioClient> _tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<IAudioClient> Task => _tcs.Task;

        /// <summary>
        /// A negative HRESULT, a null object or an exception from the call or the cast all fault
        /// the task, so the awaiting code always completes; TrySet ignores a second completion.
        /// </summary>
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            try
            {
                op.GetActivateResult(out int hr, out object obj);
                if (hr < 0 || obj is null)
                    _tcs.TrySetException(new COMException($"Activation de la capture audio impossible (0x{hr:X8})", hr));
                else
                    _tcs.TrySetResult((IAudioClient)obj);
            }
            catch (Exception ex) { _tcs.TrySetException(ex); }
        }
    }

    /// <summary>
    /// The parameter block and PROPVARIANT stay allocated across the await and are freed only after
    /// the callback has completed the task or an exception ends the call.
    /// </summary>
    private static async Task<IAudioClient> ActivateAsync(uint processId, bool excludeTree)
    {
        var p = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = 1,
            TargetProcessId = processId,
            ProcessLoopbackMode = excludeTree ? 1 : 0,
        };
        int cb = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
        IntPtr pParams = Marshal.AllocHGlobal(cb);
        IntPtr pVariant = Marshal.AllocHGlobal(24);      // PROPVARIANT, taille AMD64
        try
        {
            Marshal.StructureToPtr(p, pParams, false);
            // All 24 bytes are zeroed first so the reserved words and padding are zero before the
            // type, size and pointer are written.
            for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(pVariant, i, 0);
            Marshal.WriteInt16(pVariant, 0, 65);             // VT_BLOB
            Marshal.WriteInt32(pVariant, 8, cb);             // blob.cbSize
            Marshal.WriteIntPtr(pVariant, 16, pParams);      // blob.pBlobData

            var handler = new CompletionHandler();
            ActivateAudioInterfaceAsync(
                @"VAD\Process_Loopback",
                typeof(IAudioClient).GUID,
                pVariant,
                handler,
                out IActivateAudioInterfaceAsyncOperation operation);
            var client = await handler.Task.ConfigureAwait(false);
            // L'opération reste vivante jusqu'à l'arrivée du rappel.
            GC.KeepAlive(operation);
            return client;
        }
        finally
        {
            Marshal.FreeHGlobal(pVariant);
            Marshal.FreeHGlobal(pParams);
        }
    }

    /// <summary>
    /// Only negative HRESULTs count as failures; success codes such as 1 pass, while a negative
    /// code throws with the call name and its value in hex.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException($"{what} a échoué (0x{hr:X8})", hr);
    }

    // -------- COM --------

    /// <summary>
    /// Marks an object as agile: COM may call it on any thread without marshalling.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgileObject
    {
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioClient
    {
        /// <summary>
        /// Methods are declared in vtable order; every slot must be present, called or not, so
        /// later methods map to the right entries.
        /// </summary>
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr eventHandle);
        [PreserveSig] int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioCaptureClient
    {
        /// <summary>
        /// Like IAudioClient, declaration order must match the native vtable.
        /// </summary>
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }

    /// <summary>
    /// Pack = 2 yields 2+2+4+4+2+2+2 = 18 bytes with no trailing padding, matching the native size
    /// that Marshal.SizeOf allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }
}
