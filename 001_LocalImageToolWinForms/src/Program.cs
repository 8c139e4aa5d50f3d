using LocalImageTool.Core.Licensing;

namespace LocalImageTool.WinForms;

internal static class BuildEdition
{
    /// <summary>
    /// Fixes the edition for this build. There is no setting that changes it at runtime.
    /// </summary>
    public static ProductEdition Current => ProductEdition.Lite;
}
