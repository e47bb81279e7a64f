// Stand-in for AMD FidelityFX's ffx_fsr1.h (FSR 1: EASU upscale, RCAS sharpen), which no
// package registry serves. Own code written from its caller (Fsr1.cs, Fsr1.hlsl) and the
// constants Fsr1.cs packs, not AMD's algorithm:
// - EASU: con0.xy scales an output pixel to input texels and con0.zw offsets it (texel i is
//   centred at i); con1.xy is the input texel size, which places four Gathers on the 12-tap
//   footprint. The other words of con1..con3 (the reference layout's gather offsets) are not
//   needed: the gather corners follow from the footprint. The taps are weighted by a Lanczos-2
//   kernel turned along the local luma gradient and widened along the edge, then clamped to the
//   four nearest texels against ringing.
// - RCAS: con0.x is the sharpening amount (1 = full, each stop halves it). A 5-tap cross sharpen
//   whose result stays inside the range of the cross.
// Needs ffx_a.h first (Fsr1.hlsl includes it; Fsr1.cs splices both texts in, no include path).

AF1 FsrLanczos2(AF1 x)
{
    x = abs(x);
    if (x >= 2.0) return 0.0;
    if (x < 1e-4) return 1.0;
    AF1 px = 3.14159265 * x;
    return 2.0 * sin(px) * sin(0.5 * px) / (px * px);
}

// One 2x2 quad around texel corner `corner`: w = top-left, z = top-right, x = bottom-left,
// y = bottom-right (Gather order).
void FsrEasuQuad(Texture2D<float4> tex, SamplerState s, AF2 corner, AF2 rcp, out AF3 tl, out AF3 tr, out AF3 bl, out AF3 br)
{
    AF2 uv = corner * rcp;
    AF4 r = tex.GatherRed(s, uv), g = tex.GatherGreen(s, uv), b = tex.GatherBlue(s, uv);
    tl = AF3(r.w, g.w, b.w); tr = AF3(r.z, g.z, b.z); bl = AF3(r.x, g.x, b.x); br = AF3(r.y, g.y, b.y);
}

AF3 FsrEasuF(Texture2D<float4> tex, SamplerState s, AU2 ip, AU4 con0, AU4 con1, AU4 con2, AU4 con3)
{
    AF2 pos = AF2(ip) * AF2_AU2(con0.xy) + AF2_AU2(con0.zw);
    AF2 rcp = AF2_AU2(con1.xy);
    AF2 f = floor(pos), t = pos - f;
    // Taps by offset from f: 0 (0,-1) 1 (1,-1) 2 (-1,0) 3 (0,0) 4 (1,0) 5 (2,0) 6 (-1,1) 7 (0,1)
    // 8 (1,1) 9 (2,1) 10 (0,2) 11 (1,2). Corner (1,0) holds texels (0,-1)..(1,0), and so on.
    AF3 c[12], dup;
    FsrEasuQuad(tex, s, f + AF2(1, 0), rcp, c[0], c[1], c[3], c[4]);
    FsrEasuQuad(tex, s, f + AF2(0, 1), rcp, c[2], dup, c[6], c[7]);
    FsrEasuQuad(tex, s, f + AF2(2, 1), rcp, dup, c[5], c[8], c[9]);
    FsrEasuQuad(tex, s, f + AF2(1, 2), rcp, dup, dup, c[10], c[11]);
    AF1 l[12], lmin = 1e9, lmax = -1e9;
    [unroll] for (int k = 0; k < 12; k++) { l[k] = ALumaF3(c[k]); lmin = min(lmin, l[k]); lmax = max(lmax, l[k]); }
    AF2 g = lerp(lerp(AF2(l[4] - l[2], l[7] - l[0]), AF2(l[5] - l[3], l[8] - l[1]), t.x),
                 lerp(AF2(l[8] - l[6], l[10] - l[3]), AF2(l[9] - l[7], l[11] - l[4]), t.x), t.y);
    AF1 gl = length(g);
    AF2 dir = gl > 1e-5 ? g / gl : AF2(1, 0);
    AF1 along = 1.0 / (1.0 + 0.3 * saturate(gl / max(lmax - lmin, 0.02)));
    static const AF2 off[12] = { AF2(0, -1), AF2(1, -1), AF2(-1, 0), AF2(0, 0), AF2(1, 0), AF2(2, 0),
                                 AF2(-1, 1), AF2(0, 1), AF2(1, 1), AF2(2, 1), AF2(0, 2), AF2(1, 2) };
    AF3 sum = 0; AF1 wsum = 0;
    [unroll] for (int j = 0; j < 12; j++)
    {
        AF2 d = off[j] - t;
        AF1 u = dot(d, dir), v = dot(d, AF2(-dir.y, dir.x)) * along;
        AF1 w = FsrLanczos2(sqrt(u * u + v * v));
        sum += w * c[j]; wsum += w;
    }
    AF3 mn = min(AMin3F3(c[3], c[4], c[7]), c[8]), mx = max(AMax3F3(c[3], c[4], c[7]), c[8]);
    return clamp(sum / max(wsum, 1e-4), mn, mx);
}

AF3 FsrRcasF(Texture2D<float4> tex, AU2 ip, AU4 con0)
{
    uint w, h; tex.GetDimensions(w, h);
    int2 p = int2(ip), hi = int2(w, h) - 1;
    AF3 c = tex.Load(int3(p, 0)).rgb;
    AF3 n = tex.Load(int3(clamp(p + int2(0, -1), 0, hi), 0)).rgb, so = tex.Load(int3(clamp(p + int2(0, 1), 0, hi), 0)).rgb;
    AF3 we = tex.Load(int3(clamp(p + int2(-1, 0), 0, hi), 0)).rgb, e = tex.Load(int3(clamp(p + int2(1, 0), 0, hi), 0)).rgb;
    AF3 mn = min(AMin3F3(c, n, so), min(we, e)), mx = max(AMax3F3(c, n, so), max(we, e));
    AF1 lobe = -0.1 * AF1_AU1(con0.x);
    return clamp((c + lobe * (n + so + we + e)) / (1.0 + 4.0 * lobe), mn, mx);
}
