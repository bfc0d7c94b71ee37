// Plain stand-in for D3D11Image of the Microsoft.Wpf.Interop.DirectX package (not served here),
// the interop that lets Direct3D 11 draw into a WPF image. It keeps the members D3DViewer uses and
// calls OnRender when asked, with no shared surface behind it (IntPtr.Zero).
using System;
using System.Windows.Interop;

namespace Microsoft.Wpf.Interop.DirectX
{
    public class D3D11Image : D3DImage
    {
        private int pixelWidth, pixelHeight;
        private bool sizeChanged = true;

        public D3D11Image(double dpiX, double dpiY) : base(dpiX, dpiY)
        {
        }

        public IntPtr WindowOwner { get; set; }

        /// <summary>
        /// Draws into the surface: its pointer, and whether the surface is new since the last call.
        /// </summary>
        public Action<IntPtr, bool> OnRender { get; set; }

        public void SetPixelSize(int pixelWidth, int pixelHeight)
        {
            sizeChanged |= this.pixelWidth != pixelWidth || this.pixelHeight != pixelHeight;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
        }

        public void RequestRender()
        {
            bool isNew = sizeChanged;
            sizeChanged = false;
            OnRender?.Invoke(IntPtr.Zero, isNew);
        }
    }
}
