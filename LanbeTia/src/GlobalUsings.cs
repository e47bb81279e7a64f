// Names both Vortice.DXGI and Vortice.Direct3D11 (or Vortice.Direct3D12.Video) define; the files
// import the namespaces together and mean these.
global using MapFlags = Vortice.Direct3D11.MapFlags;
global using SharedResourceFlags = Vortice.DXGI.SharedResourceFlags;
global using FeatureVideo = Vortice.Direct3D12.Video.FeatureVideo;
