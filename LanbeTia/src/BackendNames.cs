namespace LanbeTia;

public static class BackendNames
{
    /// <summary>The name shown in the UI, logs and summaries; the numbering follows the preset tables.</summary>
    public static string Long(Backend b) => b switch
    {
        Backend.Temporal => "CSR 1.3",
        Backend.Spatial => "CSR 1.2",
        Backend.Bilinear => "Bilinear",
        Backend.Fsr1 => "AMD FSR 1",
        Backend.Fsr2 => "AMD FSR 2",
        Backend.Fsr3 => "AMD FSR 3",
        Backend.Fsr4 => "AMD FSR 4",
        Backend.XeSS => "Intel XeSS",
        Backend.Csr20 => "CSR 2.0",
        Backend.CsrAi => "CSR AI",
        _ => b.ToString()
    };

    /// <summary>
    /// Reads a backend from the command line: the enum name, the long name or its short form
    /// ("csr1.3", "fsr2", "xess", "csrai"), ignoring case, spaces, dots, dashes and underscores.
    /// </summary>
    public static Backend Parse(string s)
    {
        string k = Key(s);
        foreach (var b in Enum.GetValues<Backend>())
            if (k == Key(b.ToString()) || k == Key(Long(b)) || k == Key(Long(b)).Replace("amd", "").Replace("intel", ""))
                return b;
        // csr2 is the short form of CSR 2.0, which the dotless key reads as csr20.
        if (k == "csr2") return Backend.Csr20;
        throw new ArgumentException($"unknown backend '{s}' (one of: {string.Join(", ", Enum.GetValues<Backend>())})");
    }

    static string Key(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
