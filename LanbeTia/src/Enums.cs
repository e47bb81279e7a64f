namespace LanbeTia;

/// <summary>Upscaler backend. The numbers are the ones saved in GameProfile.Backend and indexed by the preset tables.</summary>
public enum Backend { Temporal, Spatial, Bilinear, Fsr1, Fsr2, Fsr3, Fsr4, XeSS, Csr20, CsrAi }

/// <summary>Which adapter the GPU device is made on.</summary>
public enum GpuChoice { Auto, Integrated, Dedicated }

/// <summary>Motion source for frame generation. Signed: FramePipeline uses -1 as "not chosen yet".</summary>
public enum MotionPreference : int { Auto, Software, Nvof, D3D12 }

/// <summary>The pipeline's frame generator.</summary>
public enum FgKind { SolreLix, Fsr3 }

/// <summary>The frame-generation choice shown to the user; numbered as GameProfile.FgSelect saves it.</summary>
public enum FgSelect { Off, Csr13, Csr20, Fsr3, CsrAi }

/// <summary>Where the scaled frames are shown.</summary>
public enum OutputMode { Overlay, Window, Fullscreen }

/// <summary>Output resolution; numbered as GameProfile.Res saves it.</summary>
public enum OutputRes { Auto, P1440, P2160, Source, P1080 }
