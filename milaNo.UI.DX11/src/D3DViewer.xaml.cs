/*
 * Shows a CPU-side FastBitmap in WPF by drawing it with Direct3D 11 into the surface of a
 * D3D11Image. Init creates the bitmap and calls InitD3D, which builds the device, swap chain,
 * shaders from MiniTri.fx, input layout and a three-vertex buffer, then installs DoRender as the
 * image's render callback. Render swaps in a new bitmap and requests a frame. DoRender reopens the
 * WPF-shared surface as its render target when needed, uploads the pixels through updateBuffer and
 * draws one triangle. ForceUpdate is the shared flag: Init, Render and size changes set it, and
 * updateBuffer clears it when it rebuilds the texture.
 */
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Microsoft.Wpf.Interop.DirectX;
using milaNo.UI.DX11.Properties;
using System.IO;
using milaNo.UI.DX11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace milaNo.UI.DX11
{
    /// <summary>
    /// Interaction logic for D3DViewer.xaml
    /// </summary>
    public partial class D3DViewer : UserControl
    {
        private D3D11Image InteropImage;
        Texture2D backBuffer;
        DeviceContext context;
        RenderTargetView renderView;
        Surface surface;
        CompilationResult vertexShaderByteCode, pixelShaderByteCode;
        VertexShader vertexShader;
        PixelShader pixelShader;
        InputLayout layout;

        Buffer vertices;
        Texture2D tex1;
        ShaderResourceView tex1View;
        Texture2D tex2;
        ShaderResourceView tex2View;
        Texture2D directx11Texture;
        Texture2D renderTexture;
        RenderTargetView renderTextureView;
        Surface surface2;

        double dpiScale = 1.0;

        int Width, Height;

        IntPtr _resourcePointer = IntPtr.Zero;

        public volatile bool isInit = false;

        DataStream dataStream;

        public D3DViewer()
        {
            try
            {
                InitializeComponent();
                InteropImage = new D3D11Image(96, 96);
                ImageHost.Source = InteropImage;
            }
            catch (Exception ex)
            {
                // Errors during construction are shown in a message box instead of thrown: the
                // message, up to two levels of inner messages, and at most the first 1000
                // characters of the stack trace.
                string er = "";
                if (ex.InnerException != null)
                {
                    er = ex.InnerException.Message + "\r\n";
                    if (ex.InnerException.InnerException != null)
                        er += ex.InnerException.InnerException.Message + "\r\n";
                }
                System.Windows.MessageBox.Show(ex.Message + "\r\n" + er + ex.StackTrace.Substring(0, Math.Min(ex.StackTrace.Length, 1000)));
            }
            // The size handler is attached even when construction failed, and then Resize meets a
            // null InteropImage.
            this.SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Initializes Direct3D for the specified window handle.
        /// </summary>
        /// <param name="resourcePointer">The window handle.</param>
        public void InitD3D(IntPtr resourcePointer)
        {
            #region Create image for interop with direct3D11

            // Create Device and SwapChain
            var description = new SwapChainDescription()
            {
                OutputHandle = resourcePointer,
                BufferCount = 1,
                Flags = SwapChainFlags.AllowModeSwitch,
                IsWindowed = true,
                ModeDescription = new ModeDescription(0, 0, new Rational(60, 1), Format.B8G8R8A8_UNorm),
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput | Usage.Shared
            };
            // BgraSupport is the device flag for the B8G8R8A8 formats that the swap chain and the
            // upload texture both use.
            SharpDX.Direct3D11.Device.CreateWithSwapChain(DriverType.Hardware, DeviceCreationFlags.BgraSupport, description, out _device, out _swapChain);

            context = _device.ImmediateContext;

            // New RenderTargetView from the backbuffer
            backBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(_swapChain, 0);
            renderView = new RenderTargetView(_device, backBuffer);
            surface = backBuffer.QueryInterface<Surface>();


            #endregion

            #region init shaders
            // Compile Vertex and Pixel shaders
            vertexShaderByteCode = ShaderBytecode.CompileFromFile("MiniTri.fx", "VS", "vs_4_0");
            // The shaders are compiled at run time from MiniTri.fx, found by relative path. A
            // compile failure throws out of InitD3D and so out of Init.
            vertexShader = new VertexShader(_device, vertexShaderByteCode);

            pixelShaderByteCode = ShaderBytecode.CompileFromFile("MiniTri.fx", "PS", "ps_4_0");
            pixelShader = new PixelShader(_device, pixelShaderByteCode);

            // Layout from VertexShader input signature
            layout = new InputLayout(
                _device,
                ShaderSignature.GetInputSignature(vertexShaderByteCode),
                new[]
                        {
                            new InputElement("POSITION", 0, Format.R32G32B32A32_Float, 0, 0),
                            new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 16, 0)
                        });
            #endregion

            // Prepare All the stages
            int W = bitmap.PixelWidth, H = bitmap.PixelHeight;
            // Triangle vertices

            vertices = Buffer.Create(_device, BindFlags.VertexBuffer, new[]
                {
                    new Vector4(-1.0f,  3.0f, 1, 1), new Vector4(W, H,0,1.0f),
                    new Vector4( 3.0f, -1.0f, 1, 1), new Vector4(W, H,0,1.0f),
                    new Vector4(-1.0f, -1.0f, 1, 1), new Vector4(W, H,1.0f,1.0f)
                });
            // Each vertex is two Vector4s: POSITION at offset 0 and COLOR at offset 16, as in the
            // input layout, so 8 floats × 4 bytes = 32 bytes. The clip-space points (-1,3),
            // (3,-1), (-1,-1) form one oversized triangle that covers the whole [-1,1] viewport.
            // The second Vector4 carries the bitmap width and height.
            var stride = 4 * 8; // size f, 8 fields
            var vertexBufferBinding = new VertexBufferBinding(vertices, stride, 0);

            // Configure the Input Assembler portion of the pipeline with the vertex data
            context.InputAssembler.InputLayout = layout;
            // With a triangle list, the Draw(3, 0) in DoRender draws exactly this one triangle.
            context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            context.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);


            // VertexShader Stage
            context.VertexShader.Set(vertexShader);

            // Configure the Rasterizer stage
            context.Rasterizer.SetViewport(0, 0, W, H);

            // PixelShader Stage
            context.PixelShader.Set(pixelShader);

            // OutputMerger Stage
            context.OutputMerger.SetTargets(renderView);
        }

        /// <summary>
        /// Must run before Render, because DoRender uses the device and context created here. The
        /// parent window's handle serves both as the swap chain output and as the image's
        /// WindowOwner.
        /// </summary>
        public void Init(Window parentWindow, int width, int height)
        {
            // Created before InitD3D, which reads the bitmap's pixel size for the viewport and
            // vertex data.
            bitmap = BitmapFactory.New(width, height);
            InitD3D(new WindowInteropHelper(parentWindow).Handle);
            InteropImage.SetPixelSize(width, height);
            InteropImage.WindowOwner = new WindowInteropHelper(parentWindow).Handle;
            InteropImage.OnRender = this.DoRender;
            // Makes the first DoRender open the shared surface and build the upload texture.
            ForceUpdate = true;
            InteropImage.RequestRender();
        }

        /// <summary>
        /// Granule for the rounded-up size of the CPU stream in initBuffer.
        /// </summary>
        const int num_sliced = 32;

        int bmpW = 0;
        int bmpH = 0;
        int texW = 0;
        int texH = 0;

        /// <summary>
        /// Runs once per frame from DoRender. It rebuilds the upload texture when asked to or when
        /// the bitmap size differs from the size recorded at the last rebuild, then copies the
        /// current pixels.
        /// </summary>
        void updateBuffer(bool ReInit)
        {
            // ForceUpdate is cleared only here, so a forced frame triggers exactly one rebuild.
            if (ReInit || bitmap.PixelWidth != bmpW || bitmap.PixelHeight != bmpH)
            {
                ForceUpdate = false;
                disposeBuffer();
                initBuffer();
            }
            // WriteDiscard gives a fresh region on every map, so the whole texture must be
            // rewritten each frame. Rows that are not written hold undefined contents. The map
            // replaces dataStream, so the stream held before is disposed first.
            Utilities.Dispose(ref dataStream);
            DataBox dbx = context.MapSubresource( tex1, 0, SharpDX.Direct3D11.MapMode.WriteDiscard, SharpDX.Direct3D11.MapFlags.None, out dataStream);
            // If the map returns an empty box, no rows are copied, but the subresource is still
            // unmapped below.
            if (dbx.IsEmpty == false)
            {
                // RowPitch is in bytes, and the driver may pad it past bmpW * 4. rowP converts it
                // to pixels, so each row written starts a mapped row of the texture.
                int rowP = dbx.RowPitch/4;
                for(int row=0;row<bmpH;row++)
                {
                    // Each source row starts at row * bmpW * 4 bytes in the bitmap; bmpW * 4 bytes
                    // are copied to the start of the padded texture row.
                    dataStream.Position = (long)row * rowP * 4;
                    dataStream.Write(this.bitmap.pixelBuffer, row*this.bmpW*4 , this.bmpW * 4);
                }
            }
            context.UnmapSubresource(tex1, 0);
        }

        /// <summary>
        /// Utilities.Dispose nulls each reference after disposing it, so a repeated call, such as
        /// the one in the finalizer, skips what is already gone. The view is released before the
        /// texture it views.
        /// </summary>
        void disposeBuffer()
        {
            if (tex1View != null) Utilities.Dispose(ref tex1View);
            if (tex1 != null) Utilities.Dispose(ref tex1);
            if (dataStream != null) Utilities.Dispose(ref dataStream);
            // Replaced by initBuffer's new vertices.
            if (vertices != null) Utilities.Dispose(ref vertices);
        }

        /// <summary>
        /// Records the bitmap size and then builds every size-dependent resource for it: a CPU
        /// stream, a dynamic CPU-writable texture of exactly bmpW × bmpH, its shader view and a new
        /// vertex buffer.
        /// </summary>
        void initBuffer()
        {
            this.bmpW = bitmap.PixelWidth;
            this.bmpH = bitmap.PixelHeight;
            // Rounds the size down to a multiple of num_sliced, then adds one more. For example, a
            // bmpW of 1000 gives 992 + 32 = 1024. These are locals, so the texW and texH fields
            // stay 0.
            int texW = bmpW / num_sliced * num_sliced + num_sliced;
            int texH = bmpH / num_sliced * num_sliced + num_sliced;
            dataStream = new DataStream(4 * texW * texH, true, true);
            tex1 = new Texture2D(_device, new Texture2DDescription()
            {
                Width = bmpW,
                Height = bmpH,
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource,
                Usage = ResourceUsage.Dynamic,
                CpuAccessFlags = CpuAccessFlags.Write,
                Format = Format.B8G8R8A8_UNorm,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
            });
            tex1View = new ShaderResourceView(_device, tex1);
            // Rebound on every rebuild, because the view bound before was disposed in
            // disposeBuffer.
            context.PixelShader.SetShaderResource(0, tex1View);

            // Triangle vertices
            vertices = Buffer.Create(_device, BindFlags.VertexBuffer, new[]
                {
                    new Vector4(-1.0f,  3.0f, 1, 1), new Vector4(bmpW, bmpH,0,1.0f),
                    new Vector4( 3.0f, -1.0f, 1, 1), new Vector4(bmpW, bmpH,0,1.0f),
                    new Vector4(-1.0f, -1.0f, 1, 1), new Vector4(bmpW, bmpH,1.0f,1.0f)
                });
            var stride = 4 * 8; // size f, 8 fields
            var vertexBufferBinding = new VertexBufferBinding(vertices, stride, 0);
            // The new buffer must be rebound, since the one bound in InitD3D or at the last
            // rebuild has been disposed.
            context.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        }

        /// <summary>
        /// Converts the control's size from device-independent units to device pixels. M11 is the
        /// horizontal scale, and dpiScale keeps its last value when there is no HwndTarget. Sizes
        /// round up, so 300.5 units at a scale of 1.25 give 375.625 and then 376. A negative size
        /// becomes 0.
        /// </summary>
        void Resize()
        {
            PresentationSource source = PresentationSource.FromVisual(this);

            if (source?.CompositionTarget is HwndTarget target)
            {
                dpiScale = target.TransformToDevice.M11;
            }
            int newWidth = (int)(this.ActualWidth < 0 ? 0 : Math.Ceiling(this.ActualWidth * dpiScale));
            int newHeight = (int)(this.ActualHeight < 0 ? 0 : Math.Ceiling(this.ActualHeight * dpiScale));

            InteropImage.SetPixelSize(newWidth, newHeight);
        }

        /// <summary>
        /// The flag makes the next DoRender reopen its render target at the new size.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Resize();
            ForceUpdate = true;
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
        }

        void OnCompositionTargetRendering(object sender, EventArgs e)
        {
        }

        bool isFirstBitmap = true;
        /// <summary>
        /// A different object, the first call or a changed size sets ForceUpdate, so the next frame
        /// rebuilds the texture. Otherwise only a redraw is requested, and updateBuffer still
        /// re-uploads the same bitmap's pixels.
        /// </summary>
        public void Render(FastBitmap fastBitmap)
        {
            if (bitmap != fastBitmap || isFirstBitmap || fastBitmap.PixelWidth != bitmap.PixelWidth || fastBitmap.PixelHeight != bitmap.PixelHeight)
            {
                bitmap = fastBitmap;
                isFirstBitmap = false;
                ForceUpdate = true;
            }
            InteropImage.RequestRender();
        }

        bool ForceUpdate = false;

        SharpDX.Direct3D11.Device _device = null;
        SharpDX.DXGI.SwapChain _swapChain = null;
        /// <summary>
        /// View on the WPF-shared surface that DoRender draws into, as opposed to renderView on the
        /// swap chain back buffer.
        /// </summary>
        SharpDX.Direct3D11.RenderTargetView _renderTargetView = null;
        private FastBitmap bitmap;
        volatile bool pinpong = true, isFirst = true;

        /// <summary>
        /// Callback from D3D11Image with a pointer to its shared surface. On reInit or ForceUpdate,
        /// the view is dropped if the pointer changed or an update is forced; otherwise it is
        /// dropped when its size no longer matches the control. A dropped view is recreated from
        /// the shared surface. Every frame then clears, uploads, draws and flushes.
        /// </summary>
        private void DoRender(IntPtr resourcePointer, bool reInit)
        {
            if (reInit || ForceUpdate)
            {
                if (this._resourcePointer != resourcePointer || ForceUpdate)
                {
                    // No pointer is stored before the first call, so no view exists yet and none
                    // is disposed.
                    if (this._resourcePointer != IntPtr.Zero)
                    {
                        _renderTargetView.Dispose(); _renderTargetView = null;
                    }
                    this._resourcePointer = resourcePointer;
                }
                else
                {
                    // This check truncates ActualWidth × dpiScale, while Resize rounds it up. A
                    // width of 375.625 is compared as 375.
                    using (var rtt = _renderTargetView.ResourceAs<Texture2D>())
                    if (rtt.Description.Width != (int)(this.ActualWidth * dpiScale) || rtt.Description.Height != (int)(this.ActualHeight * dpiScale))
                    {
                        _renderTargetView.Dispose(); _renderTargetView = null;
                    }
                }
                if (_renderTargetView == null)
                {

                    // The surface pointer is queried for its DXGI resource. Its shared handle is
                    // opened on this device as a texture, which becomes the render target.
                    using (var comObject = new SharpDX.ComObject(resourcePointer))
                    {
                        using (var dxgiResource = comObject.QueryInterface<SharpDX.DXGI.Resource>())
                        {
                        
                            if (directx11Texture != null)
                            {
                                Utilities.Dispose<Texture2D>(ref directx11Texture);
                                directx11Texture = null;
                            }
                            directx11Texture = _device.OpenSharedResource<Texture2D>(dxgiResource.SharedHandle);
                            _renderTargetView = new RenderTargetView(_device, directx11Texture);

                            // Replaces the bitmap-sized viewport from InitD3D with the control's
                            // device-pixel size, so the triangle covers the whole shared surface.
                            context.Rasterizer.SetViewport(0, 0, (float)(this.ActualWidth * dpiScale), (float)(this.ActualHeight * dpiScale));
                            context.OutputMerger.SetRenderTargets(_renderTargetView);
                            context.ClearRenderTargetView(_renderTargetView, new SharpDX.Color4(1.0f, 0, 0, 1.0f));
                        }
                    }
                }
            }
            pinpong = !pinpong;
            context.ClearRenderTargetView(_renderTargetView, SharpDX.Color.Black);
            // The rebuild flag is passed on so updateBuffer recreates the texture. updateBuffer
            // then clears ForceUpdate.
            updateBuffer(reInit || ForceUpdate);
            context.Draw(3, 0);
            // Submits the queued commands before control returns to D3D11Image.
            context.Flush();
        }

        /// <summary>
        /// Runs on the finalizer thread. Fields can be null if Init never ran, so the first null
        /// dereference ends the cleanup, and the catch keeps the exception from leaving the
        /// finalizer.
        /// </summary>
        ~D3DViewer()
        {
            try
            {
                vertexShaderByteCode.Dispose();
                vertexShader.Dispose();
                pixelShaderByteCode.Dispose();
                pixelShader.Dispose();
                vertices.Dispose();
                layout.Dispose();
                renderView.Dispose();
                backBuffer.Dispose();
                _renderTargetView?.Dispose();
                directx11Texture?.Dispose();
                disposeBuffer();
                surface?.Dispose();
                // ClearState unbinds every view and buffer from the pipeline before the device and
                // the context are released.
                if (!context.IsDisposed)
                    context.ClearState();
                _device.Dispose();
                if (context != null)
                    context.Dispose();
                _swapChain.Dispose();
            }
            catch(Exception)
            {

            }
        }
    }

}
