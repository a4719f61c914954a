using System.Diagnostics;
using Vortice.MediaFoundation;

namespace Vidrion.Capture;

/// <summary>
/// Fps must be positive, since VideoLoop divides by it.
/// </summary>
public sealed record RecordingOptions(
    IntPtr WindowHandle,
    uint ProcessId,
    int Fps,
    bool ClientAreaOnly,
    bool ShowCursor,
    AudioMode Audio,
    VideoQuality Quality,
    string OutputPath);

/// <summary>
/// Session d'enregistrement d'une fenêtre vers un fichier MP4.
/// La vidéo est cadencée par un chronomètre : une image toutes les 1/fps.
/// L'audio (celui du processus, ou tout le son sauf celui de cette application)
/// est aligné sur ce même chronomètre : un retard est comblé par du silence,
/// une avance est sautée dans les paquets suivants.
/// </summary>
public sealed class RecordingSession
{
    private const int Rate = ProcessAudioCapture.SampleRate;

    private readonly RecordingOptions _options;
    private readonly WindowVideoCapture _video;
    private readonly ProcessAudioCapture? _audio;
    private readonly Mp4Writer _writer;

    private Thread? _videoThread;
    private volatile bool _running;
    private int _stopped;
    private long _audioFrames;   // images audio écrites (silence compris)
    private long _dropBudget;    // images audio à sauter (audio en avance sur l'horloge)
    private int _peak;           // crête de l'audio du client

    public string OutputPath => _options.OutputPath;
    public int Width => _video.Width;
    public int Height => _video.Height;
    public bool HasAudio => _audio is not null;
    public string? AudioWarning { get; private set; }
    public TimeSpan Elapsed => _clock.Elapsed;

    public event Action? SourceClosed;
    public event Action<Exception>? Failed;

    private readonly Stopwatch _clock = new();

    private RecordingSession(RecordingOptions options, WindowVideoCapture video, ProcessAudioCapture? audio, Mp4Writer writer)
    {
        _options = options;
        _video = video;
        _audio = audio;
        _writer = writer;
    }

    /// <summary>
    /// Démarre l'enregistrement. Un échec de l'audio est toléré : la session
    /// continue sans son et AudioWarning l'explique. Un échec de la vidéo ou
    /// de l'encodeur annule la session et supprime le fichier.
    /// </summary>
    public static async Task<RecordingSession> StartAsync(RecordingOptions o)
    {
        // Called before any capture object is created.
        await WindowVideoCapture.RequestBorderlessAsync();
        ProcessAudioCapture? audio = null;
        string? warning = null;
        if (o.Audio != AudioMode.None)
        {
            try
            {
                audio = o.Audio == AudioMode.Application
                    ? await ProcessAudioCapture.CreateAsync(o.ProcessId, false)
                    : await ProcessAudioCapture.CreateAsync((uint)Environment.ProcessId, true);
            }
            catch (Exception ex)
            {
                warning = "Son indisponible, enregistrement sans son : " + ex.Message;
            }
        }

        WindowVideoCapture? video = null;
        Mp4Writer? writer = null;
        try
        {
            video = new WindowVideoCapture(o.WindowHandle, o.ClientAreaOnly, o.ShowCursor);
            writer = new Mp4Writer(o.OutputPath, video.Width, video.Height, o.Fps, audio is not null,
                Mp4Writer.ComputeVideoBitrate(video.Width, video.Height, o.Fps, o.Quality));
            var session = new RecordingSession(o, video, audio, writer) { AudioWarning = warning };
            await session.BeginAsync();
            return session;
        }
        catch
        {
            // Each one is disposed only if it was created. Audio was created before the try block,
            // so it is cleaned up here too.
            audio?.Dispose();
            video?.Dispose();
            writer?.Dispose();
            try { File.Delete(o.OutputPath); } catch { }
            throw;
        }
    }

    private async Task BeginAsync()
    {
        // Must be true before the threads start, or their loops exit at once.
        _running = true;

        _video.SourceClosed += () => SourceClosed?.Invoke();
        if (_audio is not null)
        {
            _audio.DataAvailable += OnAudioData;
            _audio.Tick += OnAudioTick;
            _audio.Failed += ex => Failed?.Invoke(ex);
        }

        _video.Start();
        // Waits at most 1.5 s for a first frame. Recording goes on either way, and the clock
        // starts only after this wait.
        await Task.Run(() => _video.FirstFrame.Wait(1500));

        _clock.Start();
        // L'audio démarre avec l'horloge, pas avant, pour rester aligné à 0.
        _audio?.Start();

        _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "Encodage vidéo", Priority = ThreadPriority.AboveNormal };
        _videoThread.Start();

        // Raises timer resolution so the 1 ms sleeps in VideoLoop stay close to 1 ms. StopAsync
        // balances this call.
        Native.timeBeginPeriod(1);
    }

    // Enregistrement image par image. Chaque image dure 1/fps ; le chronomètre
    // impose le rythme. Si le retard dépasse trois images, on resynchronise
    // plutôt que de rattraper les images manquées.
    private void VideoLoop()
    {
        // In 100-ns ticks. At 30 fps this is 333,333, and integer division drops the remainder.
        long frameTicks = 10_000_000L / _options.Fps;
        long index = 0;
        try
        {
            while (_running)
            {
                long now = _clock.Elapsed.Ticks;
                long due = index * frameTicks;
                if (now < due)
                {
                    // Sleeps at least 1 ms, so a gap under 1 ms does not turn into a busy spin.
                    Thread.Sleep(Math.Max((int)((due - now) / TimeSpan.TicksPerMillisecond), 1));
                    continue;
                }
                // Past three frames late, index jumps to the current slot. At 30 fps, a stall of
                // 1.2 s skips about 36 timestamps instead of writing a burst of frames.
                if (now - due > frameTicks * 3) index = now / frameTicks;

                IMFMediaBuffer? buffer = null;
                long pts = index * frameTicks;
                _video.ReadFrame((ptr, pitch) => buffer = _writer.CopyVideoFrame(ptr, pitch));
                // If ReadFrame supplied no frame, the slot is skipped and the file has a gap at
                // that timestamp.
                if (buffer is not null)
                    _writer.WriteVideo(buffer, pts, frameTicks);
                index++;
            }
        }
        catch (Exception ex)
        {
            // Exceptions that happen after stopping is requested are not reported.
            if (_running) Failed?.Invoke(ex);
        }
    }

    /// <summary>
    /// Example: 48,000 written frames give 10,000,000 ticks, which is 1 s.
    /// </summary>
    private long AudioTime => _audioFrames * 10_000_000 / Rate;

    /// <summary>Crête audio du client depuis le dernier appel, entre 0 et 1.</summary>
    public float TakeAudioPeak()
        => Interlocked.Exchange(ref _peak, 0) / 32768f;

    private unsafe void MeasurePeak(IntPtr data, int frames)
    {
        var samples = (short*)data;
        int peak = 0;
        for (int i = 0, n = frames * ProcessAudioCapture.Channels; i < n; i++)
        {
            // -32768 becomes 32768, so TakeAudioPeak can return exactly 1.0.
            int v = Math.Abs((int)samples[i]);
            if (v > peak) peak = v;
        }
        if (peak > Volatile.Read(ref _peak)) Volatile.Write(ref _peak, peak);
    }

    /// <summary>
    /// Runs on the audio capture thread. The peak is measured before frames are dropped, so the
    /// meter still shows skipped audio.
    /// </summary>
    private void OnAudioData(IntPtr data, int frames)
    {
        if (data != IntPtr.Zero) MeasurePeak(data, frames);
        if (_dropBudget > 0)
        {
            int skip = (int)Math.Min(_dropBudget, frames);
            _dropBudget -= skip;
            frames -= skip;
            // A silent packet keeps a null pointer, since there are no bytes to offset.
            if (data != IntPtr.Zero) data += skip * ProcessAudioCapture.BytesPerFrame;
            if (frames == 0) return;
        }
        _writer.WriteAudio(data, frames, AudioTime);
        // Counts written frames, skipped ones excluded, so AudioTime stays the position of the
        // next audio sample.
        _audioFrames += frames;
    }

    // Appelé à chaque tour de la boucle audio, même sans paquet. Si l'audio
    // écrit a plus de 120 ms de retard sur l'horloge, on comble par du silence
    // jusqu'à ne garder que 50 ms de retard ; s'il a plus de 120 ms d'avance,
    // on saute l'excédent au-delà de 50 ms dans les paquets suivants.
    private void OnAudioTick()
    {
        // Example: at 1 s elapsed, 48,000 expected minus 40,000 written gives 8,000 frames behind.
        long catchUpBy = _clock.Elapsed.Ticks * Rate / 10_000_000 - _audioFrames;   // images audio manquantes (négatif : avance)
        // 5,760 frames is 120 ms and 2,400 is 50 ms at 48 kHz.
        if (catchUpBy > 5760)
        {
            long lost = catchUpBy - 2400;
            while (lost > 0)
            {
                // Silence is written in chunks of at most 4,800 frames (100 ms).
                int feed = (int)Math.Min(lost, 4800L);
                _writer.WriteAudio(IntPtr.Zero, feed, AudioTime);
                _audioFrames += feed;
                lost -= feed;
            }
        }
        else if (catchUpBy < -5760 && _dropBudget == 0)
        {
            _dropBudget = -catchUpBy - 2400L;
        }
    }

    public Task StopAsync()
    {
        return Task.Run(() =>
       {
            // Only the first call does any work, so StopAsync can be called more than once.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            _running = false;
            // The video thread has to finish before the writer is finished, or it could write into
            // a closed file.
            _videoThread?.Join(3000);
            _audio?.Stop();
            _clock.Stop();
            try
            {
                _video.Dispose();
                // Finish runs only after both capture threads have stopped writing.
                _writer.Finish();
            }
            finally
            {
                _writer.Dispose();
                _audio?.Dispose();
                Native.timeEndPeriod(1);
            }
        });
    }
}
