/*
 * Captures one window through Windows.Graphics.Capture into a fixed-size BGRA texture that callers
 * read back on the CPU. The constructor creates a hardware D3D11 device with video support, wraps
 * it for WinRT, sizes the output from the first crop and sets up a free-threaded frame pool. Start
 * begins the session. Each arriving frame is cropped and letterboxed into the output by the video
 * processor, or copied unscaled if that path fails, and the pool is recreated when the content
 * size changes. ReadFrame copies the output to a staging texture for a callback, and the _gpu lock
 * serializes composing, readback and disposal.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Vidrion.Capture
{
    internal sealed partial class WindowVideoCapture : IDisposable
    {
        /// <summary>
        /// Read by ComputeCrop on every frame to locate the client area.
        /// </summary>
        private readonly nint _hwnd;
        private readonly bool _clientOnly;

        private readonly Vortice.Direct3D11.ID3D11Device _device;
        private readonly Vortice.Direct3D11.ID3D11DeviceContext _ctx;
        private readonly Vortice.Direct3D11.ID3D11VideoDevice _vdev;
        private readonly Vortice.Direct3D11.ID3D11VideoContext _vctx;
        private readonly Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice _winrtDevice;

        private readonly Windows.Graphics.Capture.GraphicsCaptureItem _item;
        private readonly Windows.Graphics.Capture.Direct3D11CaptureFramePool _pool;
        private readonly Windows.Graphics.Capture.GraphicsCaptureSession _session;
        /// <summary>
        /// The size the pool was last created with; each frame's ContentSize is compared against it
        /// to decide whether the pool must be recreated.
        /// </summary>
        private Windows.Graphics.SizeInt32 _poolSize;

        /// <summary>
        /// Fixed at construction, even and at least 2; they do not change when the window is later
        /// resized, so frames are letterboxed into this size.
        /// </summary>
        public int Width { get; }
        public int Height { get; }
        public event Action? SourceClosed;
        /// <summary>
        /// Set after every composed frame on either path, so a wait on it returns once _output
        /// holds real content.
        /// </summary>
        public ManualResetEventSlim FirstFrame { get; } = new(false);

        /// <summary>
        /// Guards the immediate context and the output textures between the frame-pool thread,
        /// ReadFrame callers and Dispose.
        /// </summary>
        private readonly object _gpu = new();
        private readonly Vortice.Direct3D11.ID3D11Texture2D _output;
        private readonly Vortice.Direct3D11.ID3D11Texture2D _staging;

        /// <summary>
        /// Intermediate texture sized _inW by _inH to the last frame's content; the processor and
        /// its views are rebuilt whenever that size changes.
        /// </summary>
        private Vortice.Direct3D11.ID3D11Texture2D? _input;
        private int _inW, _inH;
        private Vortice.Direct3D11.ID3D11VideoProcessorEnumerator? _vpEnum;
        private Vortice.Direct3D11.ID3D11VideoProcessor? _vp;
        private Vortice.Direct3D11.ID3D11VideoProcessorInputView? _inView;
        private Vortice.Direct3D11.ID3D11VideoProcessorOutputView? _outView;

        /// <summary>
        /// Once set it is never cleared, so every later frame takes the unscaled fallback.
        /// </summary>
        private bool _vpBroken;
        /// <summary>
        /// Checked under _gpu so a frame that arrives during Dispose does not touch released
        /// textures.
        /// </summary>
        private bool _disposed;

        // ---------------------------------------------------------------

        public static async Task RequestBorderlessAsync()
        {
            // Asks for borderless capture access; the request's result is not examined, and the
            // constructor separately tries to turn the border off.
            try
            {
                await Windows.Graphics.Capture.GraphicsCaptureAccess
                    .RequestAccessAsync(Windows.Graphics.Capture.GraphicsCaptureAccessKind.Borderless);
            }
            catch
            {
                // Not every host can request this; capture proceeds with the border.
            }
        }

        // ---------------------------------------------------------------

        public WindowVideoCapture(nint hwnd, bool clientOnly, bool showCursor)
        {
            _hwnd = hwnd;
            _clientOnly = clientOnly;

            // Feature level 11.1 is preferred, with 11.0 accepted as a fallback.
            var levels = new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 };
            Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                IntPtr.Zero, Vortice.Direct3D.DriverType.Hardware,
                Vortice.Direct3D11.DeviceCreationFlags.BgraSupport | Vortice.Direct3D11.DeviceCreationFlags.VideoSupport,
                levels, out _device, out _ctx).CheckError();

            // Turns on the device's internal locking, since the context is reached from the
            // capture callback thread as well as from ReadFrame callers.
            using (var mt = _device.QueryInterface<Vortice.Direct3D11.ID3D11Multithread>())
                mt.SetMultithreadProtected(true);

            // If either video interface is unavailable, _vpBroken is set and Compose always uses
            // the fallback copy.
            _vdev = _device.QueryInterfaceOrNull<Vortice.Direct3D11.ID3D11VideoDevice>()!;
            _vctx = _ctx.QueryInterfaceOrNull<Vortice.Direct3D11.ID3D11VideoContext>()!;
            if (_vdev is null || _vctx is null) _vpBroken = true;

            using (var dxgiDev = _device.QueryInterface<Vortice.DXGI.IDXGIDevice>())
            {
                // FromAbi takes its own reference to the WinRT device, so the raw pointer returned
                // by the create call is released right after.
                Marshal.ThrowExceptionForHR(
                    Native.CreateDirect3D11DeviceFromDXGIDevice(dxgiDev.NativePointer, out nint winrtPtr));
                _winrtDevice = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrtPtr);
                Marshal.Release(winrtPtr);
            }

            _item = CreateItemForWindow(hwnd);
            _poolSize = _item.Size;

            // Derive the output dims from an actual crop so what we advertise
            // matches what Compose can place without clipping.
            var firstCrop = ComputeCrop(_poolSize.Width, _poolSize.Height);
            // Rounds down to an even size; for example, a 1365×767 crop gives a 1364×766 output,
            // and Max keeps it at least 2×2.
            Width = Math.Max(2, firstCrop.Width & ~1);
            Height = Math.Max(2, firstCrop.Height & ~1);

            var outputDesc = new Vortice.Direct3D11.Texture2DDescription
            {
                Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.RenderTarget | Vortice.Direct3D11.BindFlags.ShaderResource,
            };
            // Serves as the processor's output view target and as the fallback copy destination.
            _output = _device.CreateTexture2D(outputDesc);

            Vortice.Direct3D11.Texture2DDescription stagingDesc = new()
            {
                Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Staging,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
            };
            // CPU-readable twin of _output, used only by ReadFrame.
            _staging = _device.CreateTexture2D(stagingDesc);

            // Free-threaded, so FrameArrived runs on a worker thread; the pool holds two buffers.
            _pool = Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(
                        _winrtDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            _pool.FrameArrived += OnFrameArrived;

            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = showCursor;

            // Not every OS build supports turning the border off.
            try { _session.IsBorderRequired = false; } catch { }

            // Forwards the item's Closed event to subscribers of SourceClosed.
            _item.Closed += (_, _) => SourceClosed?.Invoke();
        }

        /// <summary>
        /// Frames arrive only after this call, so FirstFrame cannot be set before it.
        /// </summary>
        public void Start() => _session.StartCapture();

        // ---------------------------------------------------------------

        public void ReadFrame(Action<nint, int> consume)
        {
            // The lock keeps Compose from writing _output mid-copy. The pointer is valid only
            // inside consume, and rows are RowPitch bytes apart, which can exceed Width×4.
            lock (_gpu)
            {
                _ctx.CopyResource(_staging, _output);
                _ctx.Map(_staging, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.None,
                         out var m).CheckError();
                try { consume(m.DataPointer, (int)m.RowPitch); }
                finally { _ctx.Unmap(_staging, 0); }
            }
        }

        // ---------------------------------------------------------------

        private void OnFrameArrived(
            Windows.Graphics.Capture.Direct3D11CaptureFramePool sender, object args)
        {
            Windows.Graphics.SizeInt32 content;
            // TryGetNextFrame can return null when no frame is queued; the handler then does
            // nothing.
            using (var frame = sender.TryGetNextFrame())
            {
                if (frame is null) return;
                content = frame.ContentSize;
                try
                {
                    using var t = GetTexture(frame.Surface);
                    var desc = t.Description;
                    // After a resize, pool surfaces keep the old size until Recreate takes effect.
                    // For example, with a 1280×720 pool and content grown to 1600×900, 1280×720 is
                    // composed and then the pool is recreated.
                    int w = Math.Min(content.Width, (int)desc.Width);
                    int h = Math.Min(content.Height, (int)desc.Height);
                    if (w > 0 && h > 0)
                    {
                        lock (_gpu)
                        {
                            if (_disposed) return;
                            Compose(t, w, h);
                        }
                    }
                }
                catch { /* occasional stale frame during resize */ }
            }

            // Runs after the frame is disposed, so the pool is recreated with none of its frames
            // outstanding.
            if (content.Width > 0 && content.Height > 0
                && (content.Width != _poolSize.Width || content.Height != _poolSize.Height))
            {
                _poolSize = content;
                sender.Recreate(_winrtDevice,
                    Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, content);
            }
        }

        /// <summary>
        /// Letterboxed blit of the cropped content into the fixed-size output.
        /// Uses the VideoProcessor hardware scaler where available; falls back
        /// to an unscaled top-left copy otherwise.
        /// </summary>
        private void Compose(Vortice.Direct3D11.ID3D11Texture2D frame, int w, int h)
        {
            // The crop is recomputed for each frame because the client area can move within the
            // window.
            var crop = ComputeCrop(w, h);

            if (!_vpBroken)
            {
                try
                {
                    EnsureProcessor(w, h);

                    // Copies the frame's top-left w×h into _input, the texture the processor's
                    // input view is bound to, so the view is reused across frames.
                    _ctx.CopySubresourceRegion(_input!, 0, 0, 0, 0, frame, 0,
                        new Vortice.Mathematics.Box(0, 0, 0, w, h, 1));

                    // Fits the crop inside the output keeping its aspect ratio. For a 1920×1080
                    // output and a 1280×1024 crop, scale = min(1.5, 1.0547) = 1.0547, giving
                    // 1350×1080 at ox = 285, oy = 0; Min guards against rounding past the edge.
                    double scale = Math.Min((double)Width / crop.Width, (double)Height / crop.Height);
                    int outW = Math.Min(Width, (int)Math.Round(crop.Width * scale));
                    int outH = Math.Min(Height, (int)Math.Round(crop.Height * scale));
                    int ox = (Width - outW) / 2;
                    int oy = (Height - outH) / 2;

                    // The source rectangle is the crop in frame coordinates. The destination is
                    // centered, and bars outside it get the black background set in
                    // EnsureProcessor.
                    _vctx.VideoProcessorSetStreamSourceRect(_vp!, 0, true,
                        new Vortice.RawRect(crop.Left, crop.Top, crop.Right, crop.Bottom));
                    _vctx.VideoProcessorSetStreamDestRect(_vp!, 0, true,
                        new Vortice.RawRect(ox, oy, ox + outW, oy + outH));

                    var stream = new Vortice.Direct3D11.VideoProcessorStream { Enable = true, InputSurface = _inView! };

                    _vctx.VideoProcessorBlt(_vp!, _outView!, 0, 1, new[] { stream }).CheckError();

                    FirstFrame.Set();
                    return;
                }
                catch { _vpBroken = true; }
            }

            // Fallback: unscaled copy of the crop's top-left corner.
            int cw = Math.Min(crop.Width, Width), ch = Math.Min(crop.Height, Height);
            _ctx.CopySubresourceRegion(_output, 0, 0, 0, 0, frame, 0,
                new Vortice.Mathematics.Box(crop.Left, crop.Top, 0, crop.Left + cw, crop.Top + ch, 1));
            FirstFrame.Set();
        }

        private void EnsureProcessor(int w, int h)
        {
            // Reuses everything while the content size is unchanged.
            if (_vp is not null && w == _inW && h == _inH) return;
            // Releases the old views and texture before rebuilding.
            DisposeProcessor();

            var desc = new Vortice.Direct3D11.Texture2DDescription
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.RenderTarget | Vortice.Direct3D11.BindFlags.ShaderResource,
            };
            _input = _device.CreateTexture2D(desc);
            _inW = w; _inH = h;

            // Describes progressive 60/1 input and output at the current content size and the
            // fixed output size.
            var vpDesc = new Vortice.Direct3D11.VideoProcessorContentDescription
            {
                InputFrameFormat = Vortice.Direct3D11.VideoFrameFormat.Progressive,
                InputFrameRate = new Vortice.DXGI.Rational(60, 1),
                InputWidth = (uint)w, InputHeight = (uint)h,
                OutputFrameRate = new Vortice.DXGI.Rational(60, 1),
                OutputWidth = (uint)Width, OutputHeight = (uint)Height,
                Usage = Vortice.Direct3D11.VideoUsage.OptimalQuality,
            };
            _vpEnum = _vdev.CreateVideoProcessorEnumerator(vpDesc);
            // Uses the first processor the enumerator offers.
            _vp = _vdev.CreateVideoProcessor(_vpEnum, 0);

            _vdev.CreateVideoProcessorInputView(_input, _vpEnum,
                new Vortice.Direct3D11.VideoProcessorInputViewDescription
                {
                    ViewDimension = Vortice.Direct3D11.VideoProcessorInputViewDimension.Texture2D,
                }, out _inView).CheckError();

            // The output view is recreated on every rebuild because it is tied to the enumerator,
            // even though _output itself never changes.
            _vdev.CreateVideoProcessorOutputView(_output, _vpEnum,
                new Vortice.Direct3D11.VideoProcessorOutputViewDescription
                {
                    ViewDimension = Vortice.Direct3D11.VideoProcessorOutputViewDimension.Texture2D,
                }, out _outView).CheckError();

            _vctx.VideoProcessorSetStreamFrameFormat(_vp!, 0, Vortice.Direct3D11.VideoFrameFormat.Progressive);
            // Disables the driver's automatic processing for the stream, so only scaling is
            // applied.
            _vctx.VideoProcessorSetStreamAutoProcessingMode(_vp!, 0, false);
            // The target covers the whole output. The background is opaque black given as RGB
            // (false means not YCbCr), which fills the letterbox bars.
            _vctx.VideoProcessorSetOutputTargetRect(_vp!, true, new Vortice.RawRect(0, 0, Width, Height));
            _vctx.VideoProcessorSetOutputBackgroundColor(_vp!, false,
                new Vortice.Direct3D11.VideoColor
                {
                    Rgba = new Vortice.Direct3D11.VideoColorRgba { R = 0, G = 0, B = 0, A = 1 },
                });
        }

        /// <summary>
        /// Crop rectangle in frame pixel coordinates: the window's client area
        /// when requested and at least 16 pixels each way, otherwise the whole frame.
        /// </summary>
        private Native.RECT ComputeCrop(int frameW, int frameH)
        {
            // Called once in the constructor to size the output and again for every frame.
            var whole = new Native.RECT { Left = 0, Top = 0, Right = frameW, Bottom = frameH };
            if (!_clientOnly) return whole;

            // A null result falls back to the whole frame. Clamping a (8,31,1928,1111) rectangle
            // in a 1920×1080 frame gives (8,31,1920,1080), 1912×1049, which passes the 16-pixel
            // check.
            var client = Native.GetClientAreaInCapture(_hwnd);
            if (client is null) return whole;

            var c = new Native.RECT
            {
                Left = Math.Clamp(client.Value.Left, 0, frameW),
                Top = Math.Clamp(client.Value.Top, 0, frameH),
                Right = Math.Clamp(client.Value.Right, 0, frameW),
                Bottom = Math.Clamp(client.Value.Bottom, 0, frameH),
            };
            return c.Width >= 16 && c.Height >= 16 ? c : whole;
        }

        /// <summary>
        /// Releases the views before the processor, enumerator and input texture; nulling the
        /// fields makes repeat calls harmless and forces EnsureProcessor to rebuild.
        /// </summary>
        private void DisposeProcessor()
        {
            _inView?.Dispose(); _inView = null;
            _outView?.Dispose(); _outView = null;
            _vp?.Dispose(); _vp = null;
            _vpEnum?.Dispose(); _vpEnum = null;
            _input?.Dispose(); _input = null;
        }

        /// <summary>
        /// The session and pool are closed outside the lock. A frame callback already in flight
        /// waits on _gpu and then sees _disposed.
        /// </summary>
        public void Dispose()
        {
            _session.Dispose();
            _pool.Dispose();
            lock (_gpu)
            {
                _disposed = true;
                DisposeProcessor();
                _staging.Dispose();
                _output.Dispose();
                // The video interfaces can be null when unsupported, hence the null-conditional
                // calls.
                _vctx?.Dispose();
                _vdev?.Dispose();
                _ctx.Dispose();
                // The WinRT wrapper holds its own reference to the device, so it is closed too.
                _winrtDevice.Dispose();
                // The device is released last, after every resource created from it.
                _device.Dispose();
            }
        }
    }
}
