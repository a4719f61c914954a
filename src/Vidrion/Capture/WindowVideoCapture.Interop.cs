using System;
using System.Runtime.InteropServices;
using WinRT;

namespace Vidrion.Capture
{
    internal sealed partial class WindowVideoCapture
    {
        // IGraphicsCaptureItem, the interface that CreateForWindow is asked to return.
        private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            nint CreateForWindow(nint window, [In] ref Guid iid);
        }

        [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            nint GetInterface([In] ref Guid iid);
        }

        private static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForWindow(nint hwnd)
        {
            var interop = Windows.Graphics.Capture.GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            var iid = GraphicsCaptureItemIid;
            nint itemPtr = interop.CreateForWindow(hwnd, ref iid);
            // FromAbi takes its own reference, so the one returned by CreateForWindow is released.
            try { return Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(itemPtr); }
            finally { Marshal.Release(itemPtr); }
        }

        /// <summary>
        /// The texture behind a captured surface. Its reference is the one GetInterface returned,
        /// so disposing the texture releases it.
        /// </summary>
        private static Vortice.Direct3D11.ID3D11Texture2D GetTexture(
            Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
        {
            var access = surface.As<IDirect3DDxgiInterfaceAccess>();
            var iid = typeof(Vortice.Direct3D11.ID3D11Texture2D).GUID;
            return new Vortice.Direct3D11.ID3D11Texture2D(access.GetInterface(ref iid));
        }
    }
}
