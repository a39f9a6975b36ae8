/*
 * Copies a screen rectangle into an RgbImage through a memory DC that holds a 32-bit top-down DIB.
 * The DC and DIB are made on the first Grab and rebuilt only when the size changes, so same-size
 * grabs reuse the native bitmap and the managed byte buffer. Dispose releases the native handles,
 * and a later Grab would create them again.
 */
namespace Misazo;
using System.Runtime.InteropServices;
/// <summary>화면 캡처(GDI BitBlt+DIB) — 프레임마다 비트맵을 새로 만들지 않고 한 번 만들어 재사용.
/// P/Invoke로 DC/DIB를 잡아 둔 뒤 Dispose로 풀어낸다.</summary>
public sealed class ScreenGrab : IDisposable
{
    private int _w, _h;
    private byte[] _buf = Array.Empty<byte>();
    private nint _mdc, _bits, _hbm;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hDC);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint h);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, uint rop);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    /// <summary>화면 (x0,y0)~(x1,y1) 영역을 RGB로 떠낸다</summary>
    public RgbImage Grab(int x0, int y0, int x1, int y1)
    {   // ※ 좌표는 화면 전체 기준 — 호출부에서 원점 보정
        // The end point is exclusive: (100, 50)-(300, 110) gives a 200 × 60 image.
        int w = x1 - x0, h = y1 - y0;
        if (w <= 0 || h <= 0) throw new ArgumentException("빈 영역");
        // Rebuilds when nothing is allocated or the size differs, freeing the old handles first.
        if (_mdc == 0 || w != _w || h != _h)
        {
            Free();
            nint scr = GetDC(0);
            try
            {
                _mdc = CreateCompatibleDC(scr);
                // A negative height makes the DIB top-down, so the copied rows run from the top of
                // the screen; biCompression 0 means uncompressed, at 4 bytes per pixel here.
                var bmi = new BITMAPINFOHEADER { biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
                // Usage 0 is DIB_RGB_COLORS; _bits points into memory owned by _hbm.
                _hbm = CreateDIBSection(scr, ref bmi, 0, out _bits, 0, 0);
                if (_hbm == 0 || _bits == 0) throw new InvalidOperationException("DIB 만들기 실패");
                SelectObject(_mdc, _hbm);
            }
            finally { ReleaseDC(0, scr); }
            // The managed buffer matches the DIB exactly: 200 × 60 × 4 = 48,000 bytes.
            _w = w; _h = h; _buf = new byte[w * h * 4];
        }
        const uint SRCCOPY = 0x00CC0020;
        nint sdc = GetDC(0);
        // The screen DC is taken and released within each call, so none outlives Grab.
        try { if (!BitBlt(_mdc, 0, 0, w, h, sdc, x0, y0, SRCCOPY)) throw new InvalidOperationException("BitBlt 실패"); }
        finally { ReleaseDC(0, sdc); }
        Marshal.Copy(_bits, _buf, 0, _buf.Length);
        var rgb = new RgbImage(w, h);
        // Pixel i sits at bytes 4i to 4i+3 as B, G, R and a fourth byte that is dropped.
        for (int i = 0, n = w * h; i < n; i++)              // BGRA → RGB
        {
            rgb.Data[i * 3] = _buf[i * 4 + 2]; rgb.Data[i * 3 + 1] = _buf[i * 4 + 1]; rgb.Data[i * 3 + 2] = _buf[i * 4];
        }
        return rgb;
    }

    private void Free()
    {
        if (_mdc != 0) DeleteDC(_mdc);             // DC 를 먼저: 골라 넣은 비트맵은 DeleteObject 가 지우지 못한다
        if (_hbm != 0) DeleteObject(_hbm);
        // Zeroing the handles makes a second Free do nothing and forces the next Grab to rebuild.
        _hbm = _mdc = _bits = 0;
    }

    public void Dispose() => Free();
}
