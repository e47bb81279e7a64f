using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanbeTia;

internal static partial class Program
{
    const string Usage = """
        usage: LanbeTia.exe                                     open the main window
               LanbeTia.exe --offline-fg IN_DIR OUT_DIR [options]
               LanbeTia.exe --offline-upscale LOW_DIR NATIVE_DIR OUT_DIR [--backend B] [--preset P] [--gpu G]
               LanbeTia.exe --selftest [DUMP_DIR]
        """;

    /// <summary>
    /// The command-line modes run and return their exit code (0 pass, 1 failure, 2 bad arguments);
    /// with no arguments the main window opens.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0) return RunWindow();
        AttachConsoleOutput();
        switch (args[0].ToLowerInvariant())
        {
            case "--offline-fg" when args.Length >= 3:
                return OfflineFg.Run(args[1], args[2], args[3..]);
            case "--offline-upscale" when args.Length >= 4:
                return OfflineUpscale.Run(args[1], args[2], args[3], args[4..]);
            case "--selftest" when args.Length <= 2:
                if (args.Length == 2) { SelfTest.DumpDir = Path.GetFullPath(args[1]); Directory.CreateDirectory(SelfTest.DumpDir); }
                return SelfTest.Run(Console.WriteLine);
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>The main window (MainForm.Window.cs).</summary>
    static int RunWindow()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }

    /// <summary>
    /// A WinExe starts without a console. When the parent handed us stdout (a pipe, a file, or
    /// Wine's terminal) it is used as is; otherwise we attach to the console we were started from
    /// so the modes' output shows there.
    /// </summary>
    static void AttachConsoleOutput()
    {
        nint std = GetStdHandle(StdOutputHandle);
        // Redirected to a pipe or file (Wine's included): write UTF-8, as the reader on the other end
        // expects, not the console code page that has no '×'.
        if (IsValid(std) && GetFileType(std) != FileTypeChar)
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        if (IsValid(std) || !AttachConsole(AttachParentProcess)) return;
        var conout = CreateFileW("CONOUT$", GenericWrite, FileShareWrite, 0, OpenExisting, 0, 0);
        if (conout.IsInvalid) return;
        var w = new StreamWriter(new FileStream(conout, FileAccess.Write), new UTF8Encoding(false)) { AutoFlush = true };
        // The prompt was already printed when we attached; start on a fresh line.
        w.WriteLine();
        Console.SetOut(w);
        Console.SetError(w);
    }

    static bool IsValid(nint h) => h != 0 && h != -1;

    const int StdOutputHandle = -11, AttachParentProcess = -1;
    const uint GenericWrite = 0x40000000, FileShareWrite = 2, OpenExisting = 3, FileTypeChar = 2;

    [LibraryImport("kernel32.dll")]
    private static partial uint GetFileType(nint hFile);

    [LibraryImport("kernel32.dll")]
    private static partial nint GetStdHandle(int nStdHandle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AttachConsole(int dwProcessId);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
}
