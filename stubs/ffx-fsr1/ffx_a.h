// Stand-in for AMD FidelityFX's portability header ffx_a.h, which no package registry serves.
// Written for this project from its only user (Fsr1.hlsl via ffx_fsr1.h): the few HLSL type
// names and helpers the FSR 1 stand-in uses. Not AMD's code.
#ifndef A_GPU
#define A_GPU 1
#define A_HLSL 1

typedef float  AF1;
typedef float2 AF2;
typedef float3 AF3;
typedef float4 AF4;
typedef uint   AU1;
typedef uint2  AU2;
typedef uint4  AU4;

AF1 AF1_AU1(AU1 u) { return asfloat(u); }
AF2 AF2_AU2(AU2 u) { return asfloat(u); }
AF3 AMin3F3(AF3 a, AF3 b, AF3 c) { return min(a, min(b, c)); }
AF3 AMax3F3(AF3 a, AF3 b, AF3 c) { return max(a, max(b, c)); }
AF1 ALumaF3(AF3 c) { return dot(c, AF3(0.299, 0.587, 0.114)); }
#endif
