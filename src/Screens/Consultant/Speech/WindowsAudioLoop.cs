/*
 * Captures 16 kHz mono 16-bit microphone audio through the winmm waveIn API and plays audio byte
 * blobs through one reused MediaPlayer. Capture checks microphone permission, then starts a
 * WaveInCapture whose background thread drains a ring of native buffers into a bounded channel
 * that CaptureAsync yields from. Leaving the enumeration disposes the capture, which stops the
 * device and frees native memory. Playback keeps the pending request in _playing, a completion
 * source resolved by StopPlayback, by the player's end or failure events, or by a setup error.
 * Starting a new playback first stops the current one, so its caller receives Stopped.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Garvora.Core.Support;
using Garvora.Talk.Audio;
using Garvora.Voice.Windows.Speech;

namespace BrareTec.Screens.Consultant.Speech;

public sealed class WindowsAudioLoop : IAudioLoop
{
    private ICoreLog _log;
    private readonly WindowsMicAuthorizer _mic = new();
    private MediaPlayer? _player;
    /// <summary>
    /// Completion source of the playback in progress, or null when idle; PlayAsync compares it by
    /// reference to tell whether it was superseded.
    /// </summary>
    private TaskCompletionSource<PlaybackResult>? _playing;

    public WindowsAudioLoop(ICoreLog log) => _log = log;

    public async IAsyncEnumerable<PcmFrame> CaptureAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A denied permission throws here, before any native device or buffer exists.
        if (!await _mic.HasMicPermissionAsync())
            throw new UnauthorizedAccessException("microphone access denied");

        var capture = WaveInCapture.Start(_log);
        try
        {
            await foreach (var frame in capture.Frames.ReadAllAsync(ct))
                yield return frame;
        }
        finally
        {
            // Runs when the consumer stops enumerating, is cancelled or the channel faults, so the
            // device is always released with the enumerator.
            capture.Dispose();
        }
    }

    public async Task<PlaybackResult> PlayAsync(TalkAudio audio, string tag,
                                                CancellationToken ct = default)
    {
        // Resolves any earlier caller with Stopped before this request takes over _playing.
        StopPlayback();

        // Asynchronous continuations keep TrySetResult, called from StopPlayback or player event
        // handlers, from running the awaiting caller inline on that thread.
        var done = new TaskCompletionSource<PlaybackResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _playing = done;

        try
        {
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(audio.Bytes);
                await writer.StoreAsync();
                // Detaching keeps the stream open when the writer is disposed; Seek(0) then
                // rewinds it so the player reads from the first byte.
                writer.DetachStream();
            }
            stream.Seek(0);

            // StopPlayback may have run during the await
            if (!ReferenceEquals(_playing, done))
                return PlaybackResult.Stopped;

            var player = Player();
            player.Source = MediaSource.CreateFromStream(stream, audio.Mime);
            player.Play();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("talk", $"воспроизведение {tag}", ex);
            // Setup failures are logged and reported as Done rather than thrown; cancellation
            // exceptions pass through the filter to the caller.
            done.TrySetResult(PlaybackResult.Done);
        }

        // If ct is already cancelled, Register calls StopPlayback at once; the registration is
        // removed when this method returns.
        using var reg = ct.Register(StopPlayback);
        return await done.Task;
    }

    /// <summary>
    /// Clears _playing before resolving the waiter, so event handlers and PlayAsync's identity
    /// check no longer see it. Errors from Pause or clearing Source are ignored so the waiter is
    /// still resolved.
    /// </summary>
    public void StopPlayback()
    {
        var waiting = _playing;
        _playing = null;
        try
        {
            if (_player is { } p)
            {
                p.Pause();
                p.Source = null;
            }
        }
        catch (Exception)
        {
        }

        waiting?.TrySetResult(PlaybackResult.Stopped);
    }

    /// <summary>
    /// Stops first so a waiting caller gets Stopped, then disposes the player; a later PlayAsync
    /// creates a new one through Player.
    /// </summary>
    public void Close()
    {
        StopPlayback();
        _player?.Dispose();
        _player = null;
    }

    /// <summary>
    /// Creates the player once. Its handlers read _playing at event time, so they complete
    /// whichever request is current and do nothing when it is null.
    /// </summary>
    private MediaPlayer Player()
    {
        if (_player is not null)
            return _player;

        var player = new MediaPlayer
        {
            AudioCategory = MediaPlayerAudioCategory.Media,
            Volume = 1.0,
        };
        player.MediaEnded += (_, _) => _playing?.TrySetResult(PlaybackResult.Done);
        player.MediaFailed += (_, args) =>
        {
            _log.Warn("talk", $"воспроизведение: {args.Error} {args.ErrorMessage}");
            _playing?.TrySetResult(PlaybackResult.Done);
        };
        _player = player;
        return player;
    }
}

/// <summary>
/// Owns one waveIn device handle, its native buffers, a pump thread and the frame channel; Start
/// opens everything, and Dispose tears it down in reverse.
/// </summary>
internal sealed class WaveInCapture : IDisposable
{
    private const int SampleRate = 16_000;
    /// <summary>
    /// 320 samples at 16000 Hz is 20 ms per buffer (640 bytes); 16 buffers queue 320 ms of audio.
    /// </summary>
    private const int FrameSamples = 320;
    private const int Buffers = 16;
    private const int WaveMapper = unchecked((int)0xFFFFFFFF);
    private const int CallbackEvent = 0x0005_0000;
    private const int WhdrDone = 1;

    private readonly ICoreLog _log;
    private IntPtr _handle;
    /// <summary>
    /// 500 frames hold about 10 s. DropOldest discards the oldest frames when the reader lags, so
    /// the pump's TryWrite does not block.
    /// </summary>
    private readonly Channel<PcmFrame> _frames = Channel.CreateBounded<PcmFrame>(
        new BoundedChannelOptions(capacity: 500)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
        });
    /// <summary>
    /// Passed to waveInOpen with event callbacks; the device sets it as buffers complete.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private Thread? _thread;
    private volatile bool _stopping;
    private readonly IntPtr[] _headers = new IntPtr[Buffers];
    private readonly IntPtr[] _data = new IntPtr[Buffers];
    /// <summary>
    /// Millisecond timestamp of the next frame, advanced by the number of samples delivered.
    /// </summary>
    private long _ts;

    private WaveInCapture(ICoreLog log) => _log = log;

    public ChannelReader<PcmFrame> Frames => _frames.Reader;

    public static WaveInCapture Start(ICoreLog log)
    {
        var capture = new WaveInCapture(log);
        try
        {
            // If Open throws partway through, Dispose frees whatever was already allocated or
            // prepared.
            capture.Open();
            return capture;
        }
        catch
        {
            capture.Dispose();
            throw;
        }
    }

    private void Open()
    {
        var format = new WaveFormatEx
        {
            FormatTag = 1,          // PCM
            Channels = 1,
            SamplesPerSec = SampleRate,
            AvgBytesPerSec = SampleRate * 2,
            BlockAlign = 2,
            BitsPerSample = 16,
        };

        var rc = NativeMethods.waveInOpen(out _handle, WaveMapper, ref format,
            _signal.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
        if (rc != 0)
        {
            // Zeroing the handle makes Dispose skip the device calls.
            _handle = IntPtr.Zero;
            throw new InvalidOperationException($"waveInOpen {rc}");
        }

        var hdrSize = Marshal.SizeOf<WaveHdr>();
        for (var i = 0; i < Buffers; i++)
        {
            _data[i] = Marshal.AllocHGlobal(FrameSamples * 2);
            _headers[i] = Marshal.AllocHGlobal(hdrSize);
            Marshal.StructureToPtr(new WaveHdr
            {
                Data = _data[i],
                BufferLength = FrameSamples * 2,
            }, _headers[i], false);

            // Pointers are stored before these calls, so a failure still leaves them for Dispose
            // to free.
            Check(NativeMethods.waveInPrepareHeader(_handle, _headers[i], hdrSize), "waveInPrepareHeader");
            Check(NativeMethods.waveInAddBuffer(_handle, _headers[i], hdrSize), "waveInAddBuffer");
        }

        Check(NativeMethods.waveInStart(_handle), "waveInStart");

        _thread = new Thread(Pump) { IsBackground = true, Name = "talk-wavein" };
        _thread.Start();
    }

    /// <summary>
    /// Buffers complete in queue order, so the loop drains from next until it reaches one not yet
    /// done. The 100 ms wait timeout lets it notice _stopping.
    /// </summary>
    private void Pump()
    {
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        var next = 0;
        while (!_stopping)
        {
            _signal.WaitOne(100);
            while (!_stopping)
            {
                // Re-read from native memory on each pass so Flags and BytesRecorded reflect the
                // device's latest writes.
                var hdr = Marshal.PtrToStructure<WaveHdr>(_headers[next]);
                if ((hdr.Flags & WhdrDone) == 0)
                    break;

                var samples = (int)hdr.BytesRecorded / 2;
                if (samples > 0)
                {
                    var copy = new short[samples];
                    Marshal.Copy(hdr.Data, copy, 0, samples);
                    _frames.Writer.TryWrite(new PcmFrame(copy, _ts, SampleRate));
                    // A full buffer adds 320 * 1000 / 16000 = 20 ms; a partial one of 100 samples
                    // adds 6 ms, because integer division drops the fraction.
                    _ts += samples * 1000L / SampleRate;
                }

                // Requeues the buffer. A failure completes the channel with an exception, which
                // the reader's ReadAllAsync then throws.
                var rc = NativeMethods.waveInAddBuffer(_handle, _headers[next], hdrSize);
                if (rc != 0)
                {
                    _log.Warn("talk", $"waveInAddBuffer {rc} — захват остановлен");
                    _frames.Writer.TryComplete(new InvalidOperationException($"waveInAddBuffer {rc}"));
                    return;
                }

                next = (next + 1) % Buffers;
            }
        }
    }

    /// <summary>
    /// The pump is stopped and joined before the handle is touched. Reset returns queued buffers so
    /// they can be unprepared, and memory is freed only after close. Completing the channel ends
    /// the reader's loop.
    /// </summary>
    public void Dispose()
    {
        _stopping = true;
        _signal.Set();
        _thread?.Join(500);

        if (_handle != IntPtr.Zero)
        {
            NativeMethods.waveInReset(_handle);

            var hdrSize = Marshal.SizeOf<WaveHdr>();
            foreach (var hdr in _headers)
                if (hdr != IntPtr.Zero)
                    NativeMethods.waveInUnprepareHeader(_handle, hdr, hdrSize);

            NativeMethods.waveInClose(_handle);
            _handle = IntPtr.Zero;
        }

        for (var i = 0; i < Buffers; i++)
        {
            if (_headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(_headers[i]);
            if (_data[i] != IntPtr.Zero) Marshal.FreeHGlobal(_data[i]);
            _headers[i] = _data[i] = IntPtr.Zero;
        }

        _frames.Writer.TryComplete();
        _signal.Dispose();
    }

    private static void Check(int rc, string what)
    {
        if (rc != 0)
            throw new InvalidOperationException($"{what} {rc}", new System.ComponentModel.Win32Exception(rc));
    }

    private static class NativeMethods
    {
        [DllImport("winmm.dll")]
        public static extern int waveInOpen(out IntPtr hWaveIn, int deviceId, ref WaveFormatEx format,
                                            IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        public static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr hdr, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr hdr, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr hdr, int size);

        [DllImport("winmm.dll")]
        public static extern int waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        public static extern int waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        public static extern int waveInClose(IntPtr hWaveIn);
    }

    /// <summary>
    /// Pack = 2 lays the seven fields out without padding, 18 bytes; CbSize stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSec;
        public uint AvgBytesPerSec;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort CbSize;
    }

    private struct WaveHdr
    {
        public IntPtr Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public IntPtr User;
        public uint Flags;
        public uint Loops;
        public IntPtr Next;
        public IntPtr Reserved;
    }
}
