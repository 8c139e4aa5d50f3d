namespace LocalImageTool.WinForms;

/// <summary>
/// Properties that only the modern Windows Forms has. On .NET Framework they do nothing: the
/// output folder box shows no placeholder and the folder dialog keeps its own title.
/// </summary>
internal static class Net48Compat
{
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => string.Empty;
            set { }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}
