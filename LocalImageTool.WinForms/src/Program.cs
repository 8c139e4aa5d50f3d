using System.Runtime.InteropServices;
using LocalImageTool.Core.Licensing;

namespace LocalImageTool.WinForms;

internal static class BuildEdition
{
    /// <summary>
    /// Fixes the edition for this build. There is no setting that changes it at runtime.
    /// </summary>
    public static ProductEdition Current => ProductEdition.Free;
}

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        MonoMagickNative.Preload();
        if (args.Length == 2 && args[0] == "--ui-self-test")
        {
            return UiSelfTest.Run(args[1]) ? 0 : 1;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(BuildEdition.Current));
        return 0;
    }
}

/// <summary>
/// What the modern Windows Forms generates under this name, for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// The Linux ImageMagick library carries its own copy of GLib. Under Mono, libgdiplus has already
/// loaded the system GLib, and the copy's start-up code binds to the system's symbols and aborts
/// the process. Loading it first with RTLD_DEEPBIND keeps its symbols to itself; Magick.NET's own
/// load then gets the same handle.
/// </summary>
internal static class MonoMagickNative
{
    private const int RtldNow = 2;
    private const int RtldDeepBind = 8;

    public static void Preload()
    {
        if (Type.GetType("Mono.Runtime") is null || !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return;
        }

        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"libMagick.Native-Q8-{architecture}.dll.so");
        if (File.Exists(path))
        {
            _ = dlopen(path, RtldNow | RtldDeepBind);
        }
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);
}
