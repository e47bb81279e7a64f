using System.Security.Cryptography;
using System.Text;

namespace LanbeTia;

/// <summary>
/// Compiled shader bytecode kept on disk, so a start with unchanged shaders skips the compiler.
/// A blob is keyed by a hash of the source, entry point and profile: any edit to a shader file
/// makes new keys, and old blobs are simply never asked for again. Callers still recompile from
/// source when the device rejects a cached blob.
/// </summary>
public static class ShaderCache
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolreLix", "shadercache");
    private static int _hits, _misses;

    public static int Hits => _hits;
    public static int Misses => _misses;

    public static byte[] Get(string src, string entry, string profile, string fileName)
    {
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(src + "\0" + entry + "\0" + profile)));
        string path = Path.Combine(Dir, $"{Path.GetFileNameWithoutExtension(fileName)}.{entry}.{key[..16]}.cso");
        if (File.Exists(path))
        {
            Interlocked.Increment(ref _hits);
            return File.ReadAllBytes(path);
        }
        byte[] code;
        using (var blob = Gpu.CompileSource(src, entry, profile, fileName)) code = blob.AsSpan().ToArray();
        Interlocked.Increment(ref _misses);
        // The cache only saves time: a folder that can't be written leaves the program working,
        // compiling on every start. The temporary name keeps a reader from seeing half a file.
        try
        {
            Directory.CreateDirectory(Dir);
            string tmp = path + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
            File.WriteAllBytes(tmp, code);
            File.Move(tmp, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return code;
    }

    public static Dictionary<string, byte[]> GetMany(string src, IEnumerable<(string entry, string profile)> entries, string fileName)
    {
        var all = new Dictionary<string, byte[]>();
        foreach (var (entry, profile) in entries) all[entry] = Get(src, entry, profile, fileName);
        return all;
    }
}
