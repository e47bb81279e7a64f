using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.Direct3D11.MapMode;
using Format = Vortice.DXGI.Format;

namespace LanbeTia;

// Hardware cursor re-composite at Present time. Capture sources render the system cursor into
// their frames, but at sub-display refresh the cursor lands on whatever frame was latest at capture
// time and the present-time frame is often a generated one — so interpolated presents show the
// cursor doubled/ghosted relative to the synthetic scene. The cursor is not part of the captured
// content and not part of any synthetic estimate, so drawing it once, at its live position, is
// authoritative.
//
// Uploads the cursor icon into a B8G8R8A8 texture on shape change. DrawIconEx renders the cursor
// into a 32-bit DIB and resolves the mask-vs-colour interpretation itself.
sealed class CursorOverlay : IDisposable
{
    readonly Gpu _g;
    ID3D11Texture2D? _tex;
    ID3D11ShaderResourceView? _srv;
    int _w, _h, _hotX, _hotY;
    nint _lastCursor;
    int _lastX, _lastY;
    bool _hasShape;
    public bool Visible { get; private set; }
    public (int X, int Y, int W, int H) LastRect { get; private set; }

    const int CursorShowing = 1;
    const int DiNormal = 3;
    const int DiMask = 1;
    const uint BiRgb = 0u;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
    static extern bool GetCursorInfo(ref CURSORINFO ci);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetIconInfo")]
    static extern bool GetIconInfo(nint h, out ICONINFO ii);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DrawIconEx")]
    static extern bool DrawIconEx(nint hdc, int x, int y, nint h, int cx, int cy, uint istep, nint flicker, int flags);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GetObject")]
    static extern int GetObject(nint h, int c, out BITMAP b);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    static extern bool DeleteObject(nint h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    static extern nint CreateCompatibleDC(nint hdc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    static extern bool DeleteDC(nint hdc);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    static extern nint SelectObject(nint hdc, nint obj);
    [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool GetWindowRect(nint h, out Native.RECT r);

    public CursorOverlay(Gpu g) => _g = g;

    /// <summary>TryWindowOrigin.</summary>
    public static bool TryWindowOrigin(nint hwnd, out int x, out int y)
    {
        // Both outputs are zero whenever false is returned.
        x = y = 0;
        if (hwnd == nint.Zero) return false;
        // Window-class capture places the cursor relative to the window's visible *frame*.
        // That rectangle is DWMWA_EXTENDED_FRAME_BOUNDS, not GetWindowRect: the DWM frame adds an
        // invisible resize border on every side, and subtracting GetWindowRect would offset the
        // hotspot by exactly that border.
        try
        {
            // FrameBounds may throw; the catch falls back to GetWindowRect.
            var b = Native.FrameBounds(hwnd);
            x = b.Left; y = b.Top;
            return true;
        }
        catch { /* fall through: early in startup DWM has not composed the window yet */ }
        if (!GetWindowRect(hwnd, out var r)) return false;
        x = r.Left; y = r.Top;
        return true;
    }

    /// <summary>Capture.</summary>
    public bool Capture()
    {
        // CbSize must be set before the call.
        var ci = new CURSORINFO { CbSize = System.Runtime.InteropServices.Marshal.SizeOf<CURSORINFO>() };
        // Hidden cursors and a null handle both leave Visible false, so Draw draws nothing that
        // frame.
        if (!GetCursorInfo(ref ci) || (ci.Flags & CursorShowing) == 0 || ci.Cursor == nint.Zero)
        {
            Visible = false;
            return false;
        }
        Visible = true;
        int px = ci.ScreenPos.X, py = ci.ScreenPos.Y;
        // A new shape is uploaded only when the cursor handle changes or no texture exists yet;
        // movement alone never re-uploads.
        bool shapeChanged = ci.Cursor != _lastCursor || _tex is null;
        // The position is stored before the early return so Draw always uses the latest sample,
        // even when the shape is reused.
        _lastX = px; _lastY = py;
        if (!shapeChanged) return true; // shape unchanged; position used at draw time

        // On failure _lastCursor stays unchanged, so the next call retries the upload and the
        // previous texture is kept meanwhile.
        if (!GetIconInfo(ci.Cursor, out var ii))
            return false;
        try
        {
            // These are the fallback dimensions when GetObject cannot read the bitmap.
            int w = 32, h = 32;
            if (GetObject(ii.HbmColor != nint.Zero ? ii.HbmColor : ii.HbmMask,
                          System.Runtime.InteropServices.Marshal.SizeOf<BITMAP>(), out var bm) != 0)
            {
                // Clamping to 1..256 keeps texture creation away from zero or huge sizes; Abs
                // covers bitmaps with a negative height.
                w = Math.Clamp(bm.Width, 1, 256);
                h = Math.Clamp(Math.Abs(bm.Height), 1, 256);
                // A 32×64 mask yields a 32×32 cursor.
                if (ii.HbmColor == nint.Zero) h = Math.Max(1, h / 2); // mono cursor stacks AND+XOR masks
            }
            _hotX = ii.XHotspot; _hotY = ii.YHotspot;
            if (!UploadIcon(ci.Cursor, w, h)) return false;
            // The handle is recorded only after a successful upload, so a failed upload is retried
            // on the next call.
            _lastCursor = ci.Cursor; _w = w; _h = h;
            _hasShape = true;
            return true;
        }
        finally
        {
            // GetIconInfo hands back bitmaps the caller must delete; this runs on every path,
            // failed uploads included.
            if (ii.HbmColor != nint.Zero) DeleteObject(ii.HbmColor);
            if (ii.HbmMask != nint.Zero) DeleteObject(ii.HbmMask);
        }
    }

    unsafe bool UploadIcon(nint hcursor, int w, int h)
    {
        // A negative height requests a top-down DIB, so row 0 is the top row, matching the
        // texture's row order.
        var bmi = new BITMAPINFOHEADER
        {
            Size = System.Runtime.InteropServices.Marshal.SizeOf<BITMAPINFOHEADER>(),
            Width = w, Height = -h, Planes = 1, BitCount = 32, Compression = (int)BiRgb,
        };
        nint hdc = CreateCompatibleDC(nint.Zero);
        if (hdc == nint.Zero) return false;
        // At 32 bpp the DIB rows are tightly packed at w*4 bytes, which the copy loop below relies
        // on.
        nint dib = CreateDIBSection(hdc, ref bmi, 0, out nint bits, nint.Zero, 0);
        if (dib == nint.Zero) { DeleteDC(hdc); return false; }
        nint old = SelectObject(hdc, dib);
        try
        {
            // DrawIconEx resolves colour-vs-mask classification itself.
            // DI_NORMAL: image + mask.
            DrawIconEx(hdc, 0, 0, hcursor, w, h, 0, nint.Zero, DiNormal);
            // A cursor without alpha (monochrome, or colour without an alpha channel such as the
            // I-beam) leaves every alpha byte 0. Its AND mask, drawn alone (SRCCOPY), is white
            // where the cursor is transparent; the other pixels, and inverting ones, become opaque.
            var px = new Span<uint>((void*)bits, w * h);
            if (px.IndexOfAnyExceptInRange(0u, 0x00FFFFFFu) < 0)
            {
                uint[] color = px.ToArray();
                DrawIconEx(hdc, 0, 0, hcursor, w, h, 0, nint.Zero, DiMask);
                for (int i = 0; i < color.Length; i++)
                    px[i] = color[i] | ((px[i] & 0xFFFFFFu) == 0 || color[i] != 0 ? 0xFF000000u : 0u);
            }

            EnsureTex(w, h);
            // WriteDiscard leaves prior contents undefined, so every one of the h rows must be
            // written.
            var sub = _g.Context.Map(_tex!, 0, WriteDiscard);
            try
            {
                // Rows are copied one at a time because RowPitch can exceed w*4.
                int rowBytes = w * 4;
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy((byte*)bits + y * rowBytes,
                        (void*)(sub.DataPointer + y * (long)sub.RowPitch),
                        sub.RowPitch, rowBytes);
            }
            finally { _g.Context.Unmap(_tex!, 0); }
            return true;
        }
        finally
        {
            // The DIB is deselected before deletion because a bitmap still selected into a DC
            // cannot be deleted.
            SelectObject(hdc, old);
            DeleteObject(dib);
            DeleteDC(hdc);
        }
    }

    void EnsureTex(int w, int h)
    {
        // The texture is reused only when the size matches; any other size recreates it.
        if (_tex is not null && _w == w && _h == h) return;
        // The view is released before the texture it refers to.
        _srv?.Dispose();
        _tex?.Dispose();
        _tex = _g.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write,
        });
        _srv = _g.Device.CreateShaderResourceView(_tex);
        _w = w; _h = h;
    }

    // ---- draw (called at present time after the frame quad) ----
    // cap* = capture frame dims, texW/H = output texture dims, bb* = backbuffer,
    // s*/o* = the letterbox mapping, so the cursor rides the same transform as the content quad and
    // the real mouse position and the frame content stay in one coordinate chain.
    /// <summary>Draw.</summary>
    public unsafe void Draw(ID3D11DeviceContext ctx, int capOriginX, int capOriginY,
                            int capW, int capH, int texW, int texH, int bbW, int bbH,
                            float sx, float sy, float ox, float oy)
    {
        // Nothing is drawn before the first successful upload or while the cursor is hidden.
        if (!_hasShape || !Visible || _srv is null) return;
        // Subtracting the hotspot puts the cursor's active point, not its top-left corner, on the
        // mouse. Mouse (500,300), origin (100,50) and hotspot (4,2) give (396,248).
        int cx = _lastX - capOriginX - _hotX;
        int cy = _lastY - capOriginY - _hotY;
        // This scales capture pixels to output texels; Max(1, …) prevents division by zero. capW
        // 1920 with texW 1280 turns cx 396 into u 264 and a 32-px cursor into about 21.3 texels.
        float u = cx * (texW / (float)Math.Max(1, capW));
        float v = cy * (texH / (float)Math.Max(1, capH));
        float pw = _w * (texW / (float)Math.Max(1, capW));
        float ph = _h * (texH / (float)Math.Max(1, capH));
        // The values are normalised to 0..1 across the output texture.
        float uMin = u / Math.Max(1, texW), vMin = v / Math.Max(1, texH);
        float uMax = (u + pw) / Math.Max(1, texW), vMax = (v + ph) / Math.Max(1, texH);

        // texel space -> NDC through the letterbox mapping
        float cx0 = (uMin * sx + ox) * 2f - 1f, cy0 = 1f - (vMin * sy + oy) * 2f;
        // NDC y points up, so y is flipped and cy1 ends up below cy0.
        float cx1 = (uMax * sx + ox) * 2f - 1f, cy1 = 1f - (vMax * sy + oy) * 2f;

        // LastRect is in output-texture texels, truncated toward zero.
        LastRect = ((int)u, (int)v, (int)pw, (int)ph);

        var c = ctx.Map(_g.PresentCB, 0, MapMode.WriteDiscard);
        var p = (float*)c.DataPointer;
        // Constant buffer layout: size (x,y) first, then origin (x,y), all in NDC; the y size is
        // negative.
        p[0] = cx1 - cx0; p[1] = cy1 - cy0; p[2] = cx0; p[3] = cy0;
        ctx.Unmap(_g.PresentCB, 0);

        // alpha blend over the just-drawn letterbox backing
        ctx.OMSetBlendState(_g.AlphaBlend);
        ctx.VSSetShader(_g.PresentCursorVS);
        ctx.PSSetShader(_g.PresentCursorPS);
        ctx.VSSetConstantBuffer(1, _g.PresentCB);
        ctx.PSSetConstantBuffer(1, _g.PresentCB);
        ctx.PSSetSampler(0, _g.LinearSampler);
        ctx.PSSetShaderResource(0, _srv);
        // Three vertices with no vertex buffer bound here.
        ctx.Draw(3, 0);
        // The cursor view is unbound, and blend state and present shaders are restored, so later
        // present draws are unaffected.
        ctx.PSSetShaderResource(0, null);
        ctx.OMSetBlendState(null);
        ctx.VSSetShader(_g.PresentVS);
        ctx.PSSetShader(_g.PresentPS);
    }

    /// <summary>Dispose.</summary>
    public void Dispose() { _srv?.Dispose(); _tex?.Dispose(); _srv = null; _tex = null; }

    /// <summary>
    /// These structs are marshalled by ref/out to Win32, so field order and sizes must match the
    /// native layouts.
    /// </summary>
    struct BITMAP
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public short Planes;
        public short BitsPixel;
        public nint Bits;
    }

    struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPels;
        public int YPels;
        public int ClrUsed;
        public int ClrImportant;
    }

    struct CURSORINFO
    {
        public int CbSize;
        public int Flags;
        public nint Cursor;
        public POINT ScreenPos;
    }

    struct ICONINFO
    {
        /// <summary>
        /// Default bool marshalling is a 4-byte Win32 BOOL, which keeps the fields after it
        /// aligned.
        /// </summary>
        public bool FIcon;
        public int XHotspot;
        public int YHotspot;
        public nint HbmMask;
        public nint HbmColor;
    }

    struct POINT
    {
        public int X;
        public int Y;
    }
}
