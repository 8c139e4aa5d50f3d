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
