/*
 * A dialog for comparing an original image with its processed version, either side by side on one
 * tab or in one picture box switched by a button on a second tab. Both tabs are built in the
 * constructor and show the same two Image instances held in fields. The form owns those images and
 * disposes them when it is disposed, so callers must not dispose or reuse them afterwards.
 * ImageFromBytes turns encoded bytes into a standalone Bitmap that can be passed in.
 */
namespace LocalImageTool.WinForms;

internal sealed class ComparisonPreviewForm : Form
{
    private readonly Image _originalImage;
    private readonly Image _processedImage;

    public ComparisonPreviewForm(string fileName, Image originalImage, Image processedImage, string originalDetail, string processedDetail)
    {
        _originalImage = originalImage;
        _processedImage = processedImage;
        Text = $"比較プレビュー — {fileName}";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(820, 540);
        Size = new Size(1120, 740);
        Font = new Font("Yu Gothic UI", 9F);
        BackColor = SystemColors.Window;
        AutoScaleMode = AutoScaleMode.Dpi;
        AccessibleName = "画像の比較プレビュー";
        AccessibleDescription = "元画像と処理後の画像を左右表示または切り替え表示で比較します。";
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 6), AccessibleName = "比較方法", AccessibleDescription = "左右で比較または切り替えて比較を選択します。" };
        tabs.TabPages.Add(BuildSideBySidePage(originalDetail, processedDetail));
        tabs.TabPages.Add(BuildTogglePage(originalDetail, processedDetail));
        Controls.Add(tabs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The same image instances are shown by several picture boxes across both tabs, so
            // they are released only here, once, with the form.
            _originalImage.Dispose();
            _processedImage.Dispose();
        }

        base.Dispose(disposing);
    }

    public static Image ImageFromBytes(byte[] bytes)
    {
        // GDI+ needs the source stream to stay open for as long as an image loaded from it is
        // used. Copying into a new Bitmap removes that dependency, so the stream and the decoded
        // image can both be disposed on return.
        using var stream = new MemoryStream(bytes, writable: false);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    private TabPage BuildSideBySidePage(string originalDetail, string processedDetail)
    {
        var page = new TabPage("左右で比較") { Padding = new Padding(10) };
        // Two equal 50% columns. Row 0 auto-sizes to the headers, and row 1 takes all remaining
        // height for the pictures.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(CreateHeader("元画像", originalDetail), 0, 0);
        layout.Controls.Add(CreateHeader("処理後", processedDetail), 1, 0);
        layout.Controls.Add(CreatePictureBox(_originalImage), 0, 1);
        layout.Controls.Add(CreatePictureBox(_processedImage), 1, 1);
        page.Controls.Add(layout);
        return page;
    }

    private TabPage BuildTogglePage(string originalDetail, string processedDetail)
    {
        var page = new TabPage("切り替えて比較") { Padding = new Padding(10) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var header = CreateHeader("元画像", originalDetail);
        // These casts rely on CreateHeader adding the title label first and the detail label
        // second. Reordering that method would break the toggle.
        var titleLabel = (Label)header.Controls[0];
        var detailLabel = (Label)header.Controls[1];
        var picture = CreatePictureBox(_originalImage);
        var toggle = new Button
        {
            Text = "処理後を表示",
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 10, 0, 0),
            AccessibleName = "比較画像を切り替える",
            AccessibleDescription = "元画像と処理後の画像を交互に表示します。"
        };
        // Captured by the click handler as this page's own state. It starts true to match the
        // picture box, which is created showing the original image.
        var showingOriginal = true;
        toggle.Click += (_, _) =>
        {
            showingOriginal = !showingOriginal;
            // Only the displayed reference is swapped. Nothing is copied or disposed, so both
            // images stay valid for the side-by-side tab.
            picture.Image = showingOriginal ? _originalImage : _processedImage;
            titleLabel.Text = showingOriginal ? "元画像" : "処理後";
            detailLabel.Text = showingOriginal ? originalDetail : processedDetail;
            toggle.Text = showingOriginal ? "処理後を表示" : "元画像を表示";
        };
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(picture, 0, 1);
        layout.Controls.Add(toggle, 0, 2);
        page.Controls.Add(layout);
        return page;
    }

    private FlowLayoutPanel CreateHeader(string title, string detail)
    {
        // AutoSize lets the auto-sized header row take the height of its two stacked labels.
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(4, 0, 4, 8) };
        // Uses the form's font family, which is why this method is not static.
        panel.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(Font.FontFamily, 12F, FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = detail, AutoSize = true, ForeColor = Color.DimGray });
        return panel;
    }

    /// <summary>
    /// Zoom scales the image to fit while keeping its aspect ratio. The dark background fills the
    /// unused margins.
    /// </summary>
    private static PictureBox CreatePictureBox(Image image) => new()
    {
        Dock = DockStyle.Fill,
        Image = image,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.FromArgb(0x2A, 0x2A, 0x2A),
        Margin = new Padding(4),
        AccessibleName = "比較対象の画像",
        AccessibleDescription = "選択した画像のプレビューを表示します。"
    };
}
