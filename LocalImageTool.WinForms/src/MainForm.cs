/*
 * Runs the whole desktop workflow for converting, resizing, stripping metadata from and renaming
 * local images, and for renaming rename-only media files. The user first checks operation cards,
 * and the workspace then shows only the matching settings. Files added by dialog, drop or
 * recursive folder scan become rows in _files, mirrored by _selectedPaths for duplicate checks.
 * Settings changes debounce through _estimateTimer into a parallel size estimate. Start turns the
 * rows into request lists, runs queued jobs and then the current one through a quota-enforced
 * pipeline, and writes results back to the rows. _isProcessing and one shared _cancellation gate
 * every long run, and CompleteProcessingState must end each one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using LocalImageTool.Core.Licensing;
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;
using LocalImageTool.Core.Settings;
using LocalImageTool.Core.Usage;
using LocalImageTool.Imaging;

namespace LocalImageTool.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Extensions that get full image processing. Lookups ignore case, so PHOTO.JPG matches. A file
    /// with one of these extensions becomes a ProcessingFileKind.Image row when added.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp"
    };

    /// <summary>
    /// Extensions accepted only as ProcessingFileKind.FileRename rows. These rows never qualify for
    /// the image-only features such as the comparison and quality previews. AddFolderAsync unions
    /// this set with ImageExtensions to build the discovery filter.
    /// </summary>
    private static readonly HashSet<string> RenameOnlyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".gif", ".mov", ".webm", ".mp4", ".avi", ".mkv", ".m4v", ".mpeg", ".mpg", ".wmv", ".mts", ".m2ts", ".3gp", ".flv", ".ts"
    };

    /// <summary>
    /// Rows shown in the virtual list, in the order their requests are built.
    /// BuildProcessingRequests, the naming plan and the estimate results all depend on request i
    /// matching row i here.
    /// </summary>
    private readonly List<SelectedFileRow> _files = [];
    /// <summary>
    /// Jobs waiting to run ahead of the current selection. StartProcessingAsync removes each job
    /// after it runs, and the form-closing prompt counts what remains.
    /// </summary>
    private readonly List<QueuedBatchJob> _queuedJobs = [];
    /// <summary>
    /// Full paths already present in _files, compared case-insensitively. Add returning false is
    /// how AddFiles and AddDiscoveredFiles spot duplicates, so every path that enters or leaves
    /// _files must also enter or leave this set.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by batch runs, queueing, retries and previews. Each run creates it at the start, and
    /// CompleteProcessingState disposes and nulls it. The Cancel button and form closing signal
    /// through it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Owned by whichever RefreshEstimatesAsync call is current. A stale run compares its own
    /// source against this field before it touches rows, labels or disposal.
    /// </summary>
    private CancellationTokenSource? _estimateCancellation;
    /// <summary>
    /// True from the start of any long run until CompleteProcessingState. Most buttons and every
    /// estimate entry point check it.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Set when the user agrees to close during a run. CompleteProcessingState then closes the form
    /// instead of refreshing controls.
    /// </summary>
    private bool _closeAfterProcessing;
    /// <summary>
    /// Path-to-row index that exists only while a batch or retry runs, so ApplyResult can find rows
    /// without a linear scan. It is null otherwise.
    /// </summary>
    private Dictionary<string, SelectedFileRow>? _processingRowsByPath;
    private readonly ListView _fileList = new();
    private readonly Button _addButton = new();
    private readonly Button _addFolderButton = new();
    private readonly Button _clearButton = new();
    private readonly Button _outputButton = new();
    private readonly Button _startButton = new();
    private readonly Button _cancelButton = new();
    private readonly Button _queueButton = new();
    private readonly Button _removeQueuedJobButton = new();
    private readonly Button _clearJobQueueButton = new();
    private readonly Button _previewButton = new();
    private readonly Button _qualityPreviewButton = new();
    private readonly ComboBox _jobQueueInput = new();
    private readonly TextBox _outputFolderText = new();
    private readonly ComboBox _formatInput = new();
    private readonly TrackBar _qualityInput = new();
    private readonly Label _qualityValueLabel = new();
    private readonly ComboBox _presetInput = new();
    private readonly ComboBox _capacityModeInput = new();
    private readonly NumericUpDown _capacityValueInput = new();
    private readonly Label _capacityUnitLabel = new();
    private readonly CheckBox _qualityProtectionInput = new();
    private readonly CheckBox _csvReportInput = new();
    private readonly ComboBox _savedPresetInput = new();
    private readonly Button _savePresetButton = new();
    private readonly Button _loadPresetButton = new();
    private readonly Button _deletePresetButton = new();
    private readonly ComboBox _resizeModeInput = new();
    private readonly NumericUpDown _resizeWidthInput = new();
    private readonly NumericUpDown _resizeHeightInput = new();
    private readonly ComboBox _fitModeInput = new();
    private readonly CheckBox _allowUpscaleInput = new();
    private readonly ComboBox _resamplingInput = new();
    private readonly Label _resizeSeparatorLabel = new();
    private readonly CheckBox _removeCameraInput = new();
    private readonly CheckBox _removeCaptureInput = new();
    private readonly CheckBox _removeGpsInput = new();
    private readonly FlowLayoutPanel _namingPanel = new();
    private readonly CheckBox _photoNamingInput = new();
    private readonly ComboBox _namingPresetInput = new();
    private readonly ComboBox _namingDelimiterInput = new();
    private readonly CheckBox _customNamingPatternInput = new();
    private readonly TextBox _namingPatternInput = new();
    private readonly TextBox _missingValueInput = new();
    private readonly ProductEdition _edition;
    private readonly EditionCapabilities _capabilities;
    private readonly DistributionProfile? _distributionProfile;
    private readonly Label _editionLabel = new();
    private readonly ToolTip _toolTip = new();
    private readonly Label _statusLabel = new();
    private readonly Label _detailLabel = new();
    private readonly Label _countLabel = new();
    private readonly ProgressBar _progressBar = new();
    /// <summary>
    /// Debounce timer. Each settings change restarts it, so an estimate starts only after 650 ms
    /// pass with no further change.
    /// </summary>
    private readonly System.Windows.Forms.Timer _estimateTimer = new() { Interval = 650 };
    private readonly UserPresetStore _presetStore = new();
    /// <summary>
    /// Source-file bytes kept in memory for estimates and runs. ConfigureSourceByteCache sizes it
    /// for each run, ClearFiles empties it, and Dispose releases it with the form.
    /// </summary>
    private readonly AdaptiveSourceByteCache _sourceByteCache = new();
    private readonly Button _retryFailedButton = new();
    private readonly Button _openOutputButton = new();
    private readonly Button _openFolderButton = new();
    private readonly Button _copyOriginalNameButton = new();
    private readonly Button _copyOutputNameButton = new();
    /// <summary>
    /// Created in InitializeLayout and null until then. UpdateWorkflowVisibility checks for null
    /// because UpdateControls already runs while the row builders are still executing.
    /// </summary>
    private GroupBox? _resizeSection;
    private GroupBox? _metadataSection;
    private GroupBox? _namingSection;
    private GroupBox? _capacitySection;
    private GroupBox? _jobQueueSection;
    private GroupBox? _settingsSection;
    private readonly Panel _operationChooserPanel = new();
    private readonly TableLayoutPanel _workspacePanel = new();
    private readonly CheckBox _formatOperationCard = new();
    private readonly CheckBox _resizeOperationCard = new();
    private readonly CheckBox _metadataOperationCard = new();
    private readonly Button _operationContinueButton = new();
    private readonly Label _operationHintLabel = new();
    private readonly Label _workflowSummaryLabel = new();
    private readonly Button _changeOperationsButton = new();
    /// <summary>
    /// Holds the format list, quality slider and quality preview button. It is hidden when the
    /// format card is unchecked, while the output folder and Start row stay visible.
    /// </summary>
    private FlowLayoutPanel? _formatSettingsPanel;
    /// <summary>
    /// True while the settings workspace is shown instead of the operation chooser. Both estimates
    /// and the Start button require it.
    /// </summary>
    private bool _workspaceVisible;
    /// <summary>
    /// Blocks OperationCardCheckedChanged while code changes card states itself, so programmatic
    /// changes neither recurse nor trigger the single-card rule.
    /// </summary>
    private bool _suppressOperationEvents;

    /// <summary>
    /// The edition is fixed for the life of the form, and the capabilities fetched here decide
    /// which controls are built, shown or enabled. Only the Free edition loads a distribution
    /// profile, and a non-null profile adds the purchase panel to the chooser.
    /// </summary>
    public MainForm(ProductEdition edition)
    {
        // Rejects an integer cast to ProductEdition that matches no member, before any capability
        // lookup uses it.
        if (!Enum.IsDefined(edition))
        {
            throw new ArgumentOutOfRangeException(nameof(edition));
        }

        _edition = edition;
        _capabilities = EditionPolicy.GetCapabilities(_edition);
        _distributionProfile = _edition is ProductEdition.Free ? DistributionProfile.LoadFromBaseDirectory() : null;
        Text = $"Local Image Tool — {_edition}";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1040, 720);
        Size = new Size(1280, 900);
        Font = new Font("Yu Gothic UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = SystemColors.Window;
        DoubleBuffered = true;
        AllowDrop = true;

        // The order matters here. Controls and their initial selections are built before
        // WireEvents attaches handlers, so the setup values fire no estimates or name refreshes.
        // UpdateControls runs last, after saved presets and the empty list are in place.
        InitializeLayout();
        ConfigureAccessibility();
        WireEvents();
        RefreshVirtualList();
        RefreshSavedPresetList();
        UpdateControls();
    }

    /// <summary>
    /// Sets screen-reader names, descriptions and tab order for the chooser cards, workspace
    /// buttons and settings inputs. It also gives the status labels and the progress bar their
    /// accessible roles.
    /// </summary>
    private void ConfigureAccessibility()
    {
        AccessibleName = "Local Image Tool";
        AccessibleDescription = "画像と動画の変換、サイズ変更、メタデータ整理、名前変更を行うアプリです。";

        // KeyPreview lets ProcessCmdKey see shortcuts before the focused control does.
        // AcceptButton starts on the continue button and is switched to Start when the workspace
        // appears. CancelButton makes Esc click Cancel.
        KeyPreview = true;
        AcceptButton = _operationContinueButton;
        CancelButton = _cancelButton;

        ConfigureAccessibleControl(
            _formatOperationCard,
            name: "形式・画質・ファイル名を選択",
            description: "形式変換、画質と容量、ファイル名の設定を行う処理です。",
            tabIndex: 0);
        ConfigureAccessibleControl(
            _resizeOperationCard,
            name: "画像サイズ変更を選択",
            description: "画像の長辺、幅と高さ、割合を変更する処理です。",
            tabIndex: 1);
        ConfigureAccessibleControl(
            _metadataOperationCard,
            name: "メタデータ削除を選択",
            description: "カメラ情報、撮影データ、GPS情報を削除する処理です。",
            tabIndex: 2);
        ConfigureAccessibleControl(
            _operationContinueButton,
            name: "選んだ処理の設定へ進む",
            description: "選択した処理に必要な設定画面を表示します。",
            tabIndex: 3);
        ConfigureAccessibleControl(
            _changeOperationsButton,
            name: "処理を選び直す",
            description: "処理カードの選択画面へ戻ります。",
            tabIndex: 4);

        // Tab indices restart from 0 here because WinForms orders tabbing among siblings of the
        // same parent, and these controls sit in different containers from the chooser cards.
        ConfigureAccessibleControl(
            _addButton,
            name: "ファイルを追加",
            description: "処理するファイルを選択します。ショートカットはCtrl+Oです。",
            tabIndex: 0);
        ConfigureAccessibleControl(
            _addFolderButton,
            name: "フォルダを追加",
            description: "フォルダ内の対応ファイルを追加します。Pro版で利用できます。",
            tabIndex: 1);
        ConfigureAccessibleControl(
            _clearButton,
            name: "すべてのファイルを外す",
            description: "現在の処理対象一覧を空にします。元ファイルは削除しません。",
            tabIndex: 2);
        ConfigureAccessibleControl(
            _editionLabel,
            name: "エディション",
            description: "このアプリに固定されたFree、Standard、またはProのエディションを表示します。",
            tabIndex: 4);
        ConfigureAccessibleControl(
            _fileList,
            name: "処理対象ファイル一覧",
            description: "元の名前、種類、サイズ、推定容量、出力名、処理状態を表示します。",
            tabIndex: 4);
        ConfigureAccessibleControl(
            _retryFailedButton,
            name: "失敗したファイルだけ再処理",
            description: "失敗した項目だけを同じ設定で再処理します。",
            tabIndex: 5);
        ConfigureAccessibleControl(
            _openOutputButton,
            name: "選択した出力を開く",
            description: "選択した処理済みファイルを既定のアプリで開きます。",
            tabIndex: 6);
        ConfigureAccessibleControl(
            _openFolderButton,
            name: "選択したファイルの保存先を開く",
            description: "エクスプローラーで保存先を表示します。",
            tabIndex: 7);
        ConfigureAccessibleControl(
            _copyOriginalNameButton,
            name: "元のファイル名をコピー",
            description: "選択した項目の元のファイル名をクリップボードへコピーします。",
            tabIndex: 8);
        ConfigureAccessibleControl(
            _copyOutputNameButton,
            name: "出力ファイル名をコピー",
            description: "選択した項目の出力ファイル名をクリップボードへコピーします。",
            tabIndex: 9);

        // Settings inputs are numbered 10 to 37 in on-screen order, from the resize row down to
        // Start and Cancel.
        ConfigureAccessibleControl(_resizeModeInput, "リサイズ方法", "サイズ変更の方法を選択します。", 10);
        ConfigureAccessibleControl(_resizeWidthInput, "リサイズ幅または長辺", "リサイズする幅、長辺、または割合を入力します。", 11);
        ConfigureAccessibleControl(_resizeHeightInput, "リサイズ高さ", "幅と高さを指定する場合の高さを入力します。", 12);
        ConfigureAccessibleControl(_fitModeInput, "画像の収め方", "枠内へ収める、中央クロップ、ストレッチから選択します。", 13);
        ConfigureAccessibleControl(_allowUpscaleInput, "拡大を許可", "元画像より大きいサイズへの拡大を許可します。", 14);
        ConfigureAccessibleControl(_resamplingInput, "リサイズの仕上がり", "なめらか、くっきりから選択します。", 15);
        ConfigureAccessibleControl(_previewButton, "比較プレビュー", "選択した画像の元画像と処理後を比較します。", 16);
        ConfigureAccessibleControl(_removeCameraInput, "カメラ情報を削除", "メーカー、機種、レンズなどの情報を削除します。", 17);
        ConfigureAccessibleControl(_removeCaptureInput, "撮影データを削除", "撮影日時、ISO、シャッター速度などの情報を削除します。", 18);
        ConfigureAccessibleControl(_removeGpsInput, "GPS情報を削除", "位置情報を削除します。", 19);
        ConfigureAccessibleControl(_photoNamingInput, "撮影情報で命名", "撮影情報を使って出力ファイル名を作成します。", 20);
        ConfigureAccessibleControl(_namingPresetInput, "命名プリセット", "出力ファイル名の組み立て方を選択します。", 21);
        ConfigureAccessibleControl(_namingDelimiterInput, "ファイル名の区切り文字", "ファイル名の要素を区切る文字を選択します。", 22);
        ConfigureAccessibleControl(_customNamingPatternInput, "カスタム命名を使用", "Pro版のカスタムファイル名パターンを使用します。", 23);
        ConfigureAccessibleControl(_namingPatternInput, "ファイル名パターン", "出力ファイル名のパターンを入力します。", 24);
        ConfigureAccessibleControl(_missingValueInput, "撮影情報がない場合の文字", "必要な撮影情報がない場合に使う文字を入力します。", 25);

        ConfigureAccessibleControl(_presetInput, "用途プリセット", "用途に合わせた画質設定を選択します。", 26);
        ConfigureAccessibleControl(_capacityModeInput, "容量の指定方法", "固定画質、1枚の目標容量、元容量比、全体合計容量から選択します。", 27);
        ConfigureAccessibleControl(_capacityValueInput, "目標容量または割合", "選択した容量指定方法の数値を入力します。", 28);
        ConfigureAccessibleControl(_qualityProtectionInput, "品質保護", "画質が40未満にならないよう保護します。", 29);
        ConfigureAccessibleControl(_csvReportInput, "CSVレポートを作成", "処理結果をCSVファイルへ保存します。", 30);
        ConfigureAccessibleControl(_formatInput, "出力形式", "元形式、JPEG、PNG、WebPから選択します。", 31);
        ConfigureAccessibleControl(_qualityInput, "JPEGとWebPの画質", "1から100の範囲で画質を指定します。", 32);
        ConfigureAccessibleControl(_qualityPreviewButton, "画質の比較プレビュー", "現在のJPEGまたはWebP画質で処理した結果を元画像と比較します。", 33);
        ConfigureAccessibleControl(_outputFolderText, "保存先", "選択中の保存先を表示します。空欄の場合は入力元の隣へ保存します。", 34);
        ConfigureAccessibleControl(_outputButton, "保存先を選択", "出力ファイルを保存するフォルダを選択します。", 35);
        ConfigureAccessibleControl(_startButton, "処理を開始", "設定内容で処理を開始します。EnterまたはF5でも実行できます。", 36);
        ConfigureAccessibleControl(_cancelButton, "処理をキャンセル", "実行中の処理を停止します。Escでも停止できます。", 37);

        // Status and detail labels are exposed as status bars so assistive tools can announce
        // progress text changes.
        _statusLabel.AccessibleName = "現在の状態";
        _statusLabel.AccessibleRole = AccessibleRole.StatusBar;
        _detailLabel.AccessibleName = "状態の詳細";
        _detailLabel.AccessibleRole = AccessibleRole.StatusBar;
        _progressBar.AccessibleName = "処理の進捗";
        _progressBar.AccessibleDescription = "バッチ処理の完了状況を表示します。";
        _progressBar.AccessibleRole = AccessibleRole.ProgressBar;
    }

    /// <summary>
    /// Ctrl+O opens the file dialog unless a run is active. F5 clicks Start only when Start is
    /// enabled, so the shortcut obeys the same rules as the button. All other keys fall through to
    /// normal handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.O) && !_isProcessing)
        {
            SelectFiles();
            return true;
        }

        if (keyData is Keys.F5 && _startButton.Enabled)
        {
            _startButton.PerformClick();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Applies the three accessibility settings that every control above shares, in a single call.
    /// </summary>
    private static void ConfigureAccessibleControl(
        Control control,
        string name,
        string description,
        int tabIndex)
    {
        control.AccessibleName = name;
        control.AccessibleDescription = description;
        control.TabIndex = tabIndex;
    }

    /// <summary>
    /// Disposes the objects that are not child controls and so are not released by base.Dispose:
    /// the two cancellation sources, the timer, the tooltip and the byte cache.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cancellation?.Dispose();
            _estimateCancellation?.Dispose();
            _estimateTimer.Dispose();
            _toolTip.Dispose();
            _sourceByteCache.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the three-row outer grid: header, operation chooser and the initially hidden
    /// workspace. Only one of the last two is visible at a time, and ShowWorkspaceFromSelection and
    /// ShowOperationChooser swap them.
    /// </summary>
    private void InitializeLayout()
    {
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(20, 16, 20, 16),
            BackColor = SystemColors.Window
        };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Controls.Add(outer);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var titleStack = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
        titleStack.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Local Image Tool",
            Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
            Margin = Padding.Empty
        });
        titleStack.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "やりたい作業を選ぶと、必要な設定だけを表示します。",
            ForeColor = Color.DimGray,
            Margin = new Padding(1, 2, 0, 0)
        });
        header.Controls.Add(titleStack, 0, 0);

        _editionLabel.AutoSize = true;
        _editionLabel.Text = _edition.ToString();
        _editionLabel.ForeColor = Color.FromArgb(24, 73, 145);
        _editionLabel.BackColor = Color.FromArgb(232, 241, 252);
        _editionLabel.Padding = new Padding(12, 7, 12, 7);
        _editionLabel.Margin = new Padding(8, 2, 0, 0);
        _editionLabel.Cursor = Cursors.Default;
        _editionLabel.TabStop = false;
        _editionLabel.AccessibleRole = AccessibleRole.StaticText;
        _toolTip.SetToolTip(_editionLabel, "このアプリに固定されたエディションです。ライセンス認証は不要です。");
        header.Controls.Add(_editionLabel, 1, 0);
        outer.Controls.Add(header, 0, 0);

        var operationChooser = BuildOperationChooser();
        outer.Controls.Add(operationChooser, 0, 1);

        // Workspace rows, top to bottom: summary header, toolbar, file list with result buttons
        // (42% of the spare height), scrolling settings (58%), then progress.
        _workspacePanel.Dock = DockStyle.Fill;
        _workspacePanel.ColumnCount = 1;
        _workspacePanel.RowCount = 5;
        _workspacePanel.Margin = new Padding(0, 12, 0, 0);
        _workspacePanel.Visible = false;
        _workspacePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _workspacePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _workspacePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
        _workspacePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
        _workspacePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _workspacePanel.Controls.Add(BuildWorkspaceHeader(), 0, 0);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 8, 0, 10)
        };
        _addButton.Text = "ファイルを追加";
        _addButton.AutoSize = true;
        _addButton.Padding = new Padding(4, 2, 4, 2);
        _addFolderButton.Text = "フォルダを追加";
        _addFolderButton.AutoSize = true;
        _addFolderButton.Padding = new Padding(4, 2, 4, 2);
        // Folder import exists only for editions with recursive folder support, so the button
        // stays hidden otherwise.
        _addFolderButton.Visible = _capabilities.SupportsRecursiveFolders;
        _clearButton.Text = "すべて外す";
        _clearButton.AutoSize = true;
        _countLabel.AutoSize = true;
        _countLabel.Padding = new Padding(10, 8, 10, 0);
        toolbar.Controls.AddRange([_addButton, _addFolderButton, _clearButton, _countLabel]);
        _workspacePanel.Controls.Add(toolbar, 0, 1);

        var resultPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        resultPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _fileList.Dock = DockStyle.Fill;
        _fileList.View = View.Details;
        _fileList.FullRowSelect = true;
        _fileList.HideSelection = false;
        _fileList.GridLines = false;
        // In virtual mode the list stores no items and asks RetrieveVirtualItem for each visible
        // row. RefreshVirtualList must therefore reset VirtualListSize whenever _files changes.
        _fileList.VirtualMode = true;
        _fileList.BorderStyle = BorderStyle.FixedSingle;
        _fileList.Columns.Add("元の名前", 285);
        _fileList.Columns.Add("種類", 75);
        _fileList.Columns.Add("サイズ", 90);
        _fileList.Columns.Add("推定", 115);
        _fileList.Columns.Add("出力名", 285);
        _fileList.Columns.Add("状態", 175);
        resultPanel.Controls.Add(_fileList, 0, 0);
        resultPanel.Controls.Add(BuildResultActions(), 0, 1);
        _workspacePanel.Controls.Add(resultPanel, 0, 2);

        var settings = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 1,
            Padding = new Padding(0, 10, 6, 6),
            Margin = Padding.Empty
        };

        // The naming and job queue sections start hidden when the edition lacks the capability.
        // UpdateWorkflowVisibility later sets every section from the chosen cards.
        _resizeSection = WrapSection("サイズ変更とプレビュー", BuildTransformationRow());
        _metadataSection = WrapSection("メタデータ削除", BuildMetadataRow());
        _namingSection = WrapSection("ファイル名", BuildNamingRow(), _capabilities.SupportsPhotoNaming);
        _capacitySection = WrapSection("容量とプリセット", BuildCapacityRow());
        _jobQueueSection = WrapSection("ジョブキュー", BuildJobQueueRow(), _capabilities.SupportsMultipleJobQueue);
        _settingsSection = WrapSection("出力形式・保存先・実行", BuildSettingsRow());

        settings.Controls.Add(_resizeSection, 0, 0);
        settings.Controls.Add(_metadataSection, 0, 1);
        settings.Controls.Add(_namingSection, 0, 2);
        settings.Controls.Add(_capacitySection, 0, 3);
        settings.Controls.Add(_jobQueueSection, 0, 4);
        settings.Controls.Add(_settingsSection, 0, 5);
        _workspacePanel.Controls.Add(settings, 0, 3);

        _workspacePanel.Controls.Add(BuildProgressRow(), 0, 4);
        outer.Controls.Add(_workspacePanel, 0, 2);
        // Runs once all sections exist, so their first visibility matches the cards' initial
        // unchecked state.
        UpdateWorkflowVisibility();
    }

    /// <summary>
    /// Builds the resize row. Mode index 0 is none, 1 long edge, 2 width by height and 3 percent.
    /// BuildResizeOptions and UpdateControls read the same indices, so the item order here must
    /// stay in step with them.
    /// </summary>
    private Control BuildTransformationRow()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        panel.Controls.Add(new Label { Text = "リサイズ", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        _resizeModeInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _resizeModeInput.Items.AddRange(["なし", "長辺", "幅×高さ", "パーセント"]);
        _resizeModeInput.SelectedIndex = 0;
        _resizeModeInput.Width = 100;
        panel.Controls.Add(_resizeModeInput);
        // The width box also serves as long-edge pixels or as a percentage, depending on mode.
        // Both boxes accept 1 to 100000.
        ConfigureResizeNumber(_resizeWidthInput, 1920);
        ConfigureResizeNumber(_resizeHeightInput, 1080);
        panel.Controls.Add(_resizeWidthInput);
        _resizeSeparatorLabel.Text = "×";
        _resizeSeparatorLabel.AutoSize = true;
        _resizeSeparatorLabel.Padding = new Padding(0, 6, 0, 0);
        panel.Controls.Add(_resizeSeparatorLabel);
        panel.Controls.Add(_resizeHeightInput);
        _fitModeInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _fitModeInput.Items.AddRange(["枠内へ収める", "中央クロップ", "ストレッチ"]);
        _fitModeInput.SelectedIndex = 0;
        _fitModeInput.Width = 125;
        panel.Controls.Add(_fitModeInput);
        _allowUpscaleInput.Text = "拡大を許可";
        _allowUpscaleInput.AutoSize = true;
        _allowUpscaleInput.Padding = new Padding(6, 4, 0, 0);
        panel.Controls.Add(_allowUpscaleInput);
        _resamplingInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _resamplingInput.Items.AddRange(["なめらか", "くっきり"]);
        _resamplingInput.SelectedIndex = 0;
        _resamplingInput.Width = 100;
        panel.Controls.Add(_resamplingInput);
        _previewButton.Text = "比較プレビュー";
        _previewButton.AutoSize = true;
        _previewButton.Margin = new Padding(12, 0, 0, 0);
        panel.Controls.Add(_previewButton);
        // Applies the mode 0 visibility, hiding the height box, the separator and the fit list.
        UpdateResizeControls();
        return panel;
    }

    /// <summary>
    /// Three independent checkboxes, which SelectedMetadataRemoval combines into flags.
    /// </summary>
    private Control BuildMetadataRow()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        panel.Controls.Add(new Label { Text = "メタデータ削除", AutoSize = true, Padding = new Padding(0, 4, 6, 0) });
        _removeCameraInput.Text = "カメラ情報";
        _removeCaptureInput.Text = "撮影データ";
        _removeGpsInput.Text = "GPS";
        panel.Controls.AddRange([_removeCameraInput, _removeCaptureInput, _removeGpsInput]);
        return panel;
    }

    /// <summary>
    /// Builds the photo-naming row from the edition's capabilities. The custom pattern checkbox and
    /// text box are added only with advanced naming. Without it they remain unparented, and
    /// BuildPhotoNamingOptions ignores them.
    /// </summary>
    private Control BuildNamingRow()
    {
        _namingPanel.Dock = DockStyle.Fill;
        _namingPanel.AutoSize = true;
        _namingPanel.WrapContents = true;
        _namingPanel.Margin = new Padding(0, 0, 0, 8);
        _namingPanel.Visible = _capabilities.SupportsPhotoNaming;

        _photoNamingInput.Text = "撮影情報で命名";
        _photoNamingInput.AutoSize = true;
        _photoNamingInput.Padding = new Padding(0, 4, 4, 0);
        _namingPanel.Controls.Add(_photoNamingInput);

        _namingPresetInput.DropDownStyle = ComboBoxStyle.DropDownList;
        // The preset order matches the switch in BuildPhotoNamingOptions: 0 is capture date and
        // time plus sequence, 1 is date plus original name, 2 is date, sequence and original name.
        _namingPresetInput.Items.AddRange(["撮影日時＋連番", "年月日＋元名", "年月日＋連番＋元名"]);
        _namingPresetInput.SelectedIndex = 0;
        _namingPresetInput.Width = 145;
        _namingPanel.Controls.Add(_namingPresetInput);

        _namingPanel.Controls.Add(new Label { Text = "区切り", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
        _namingDelimiterInput.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 2 means no delimiter; BuildPhotoNamingOptions maps it to an empty string.
        _namingDelimiterInput.Items.AddRange(["_", "-", "なし"]);
        _namingDelimiterInput.SelectedIndex = 0;
        _namingDelimiterInput.Width = 60;
        _namingPanel.Controls.Add(_namingDelimiterInput);

        if (_capabilities.SupportsAdvancedNaming)
        {
            _customNamingPatternInput.Text = "カスタム";
            _customNamingPatternInput.AutoSize = true;
            _customNamingPatternInput.Padding = new Padding(10, 4, 0, 0);
            _namingPanel.Controls.Add(_customNamingPatternInput);

            _namingPanel.Controls.Add(new Label { Text = "ファイル名パターン", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
            // Default custom pattern. The naming planner fills the braced placeholders.
            _namingPatternInput.Text = "{yyyy}{MM}{dd}_{HH}{mm}{ss}_{aperture}_{shutter}_{iso}_{flash}_{seq}";
            _namingPatternInput.Width = 350;
            _namingPanel.Controls.Add(_namingPatternInput);
        }

        _namingPanel.Controls.Add(new Label { Text = "欠損時", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
        // Text used in place of a capture value a file lacks.
        _missingValueInput.Text = "unknown";
        _missingValueInput.Width = 90;
        _namingPanel.Controls.Add(_missingValueInput);
        return _namingPanel;
    }

    /// <summary>
    /// Shared bounds for the resize number boxes. Setting the limits before the value keeps the
    /// value inside 1 to 100000.
    /// </summary>
    private static void ConfigureResizeNumber(NumericUpDown input, decimal value)
    {
        input.Minimum = 1;
        input.Maximum = 100000;
        input.Value = value;
        input.Width = 80;
    }

    /// <summary>
    /// Builds the capacity row. Mode index 0 is fixed quality, 1 a per-file target in KB, 2 a
    /// percent of source size, 3 a total in KB for the batch. BuildCapacityOptions,
    /// BuildProcessingRequests, UpdateControls and the preset code all use these indices.
    /// </summary>
    private Control BuildCapacityRow()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        panel.Controls.Add(new Label { Text = "用途プリセット", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        _presetInput.DropDownStyle = ComboBoxStyle.DropDownList;
        // Index 0 leaves the settings alone; ApplySelectedPreset applies indices 1 to 3.
        _presetInput.Items.AddRange(["カスタム", "メール", "Web", "保存用"]);
        _presetInput.SelectedIndex = 0;
        _presetInput.Width = 100;
        panel.Controls.Add(_presetInput);

        panel.Controls.Add(new Label { Text = "容量指定", AutoSize = true, Padding = new Padding(14, 6, 4, 0) });
        _capacityModeInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _capacityModeInput.Items.AddRange(["固定画質", "1枚の目標容量", "元容量比", "全体合計容量"]);
        _capacityModeInput.SelectedIndex = 0;
        _capacityModeInput.Width = 135;
        panel.Controls.Add(_capacityModeInput);

        // The default of 500 means 500 KB per file. UpdateCapacityControls lowers the maximum to
        // 100 in percent mode.
        _capacityValueInput.Minimum = 1;
        _capacityValueInput.Maximum = 10000000;
        _capacityValueInput.Value = 500;
        _capacityValueInput.ThousandsSeparator = true;
        _capacityValueInput.Width = 90;
        panel.Controls.Add(_capacityValueInput);

        _capacityUnitLabel.Text = "KB/枚";
        _capacityUnitLabel.AutoSize = true;
        _capacityUnitLabel.Padding = new Padding(0, 6, 0, 0);
        panel.Controls.Add(_capacityUnitLabel);

        _qualityProtectionInput.Text = "品質保護（画質40未満にしない）";
        _qualityProtectionInput.Checked = true;
        _qualityProtectionInput.AutoSize = true;
        _qualityProtectionInput.Padding = new Padding(10, 4, 0, 0);
        panel.Controls.Add(_qualityProtectionInput);

        // The CSV checkbox and the saved-preset controls are built only for editions that support
        // them.
        if (_capabilities.SupportsCsvReports)
        {
            _csvReportInput.Text = "CSVレポートを作成";
            _csvReportInput.AutoSize = true;
            _csvReportInput.Padding = new Padding(10, 4, 0, 0);
            panel.Controls.Add(_csvReportInput);
        }

        if (_capabilities.SupportsPresetSaving)
        {
            panel.Controls.Add(new Label { Text = "保存プリセット", AutoSize = true, Padding = new Padding(14, 6, 4, 0) });
            _savedPresetInput.Width = 130;
            // Preset names are typed here or picked from the list; the 50-character limit applies
            // to typed text.
            _savedPresetInput.MaxLength = 50;
            panel.Controls.Add(_savedPresetInput);

            _savePresetButton.Text = "保存";
            _savePresetButton.AutoSize = true;
            _loadPresetButton.Text = "呼出";
            _loadPresetButton.AutoSize = true;
            _deletePresetButton.Text = "削除";
            _deletePresetButton.AutoSize = true;
            panel.Controls.AddRange([_savePresetButton, _loadPresetButton, _deletePresetButton]);
        }

        // Sets the unit label, visibility and maximum for the initial fixed-quality mode.
        UpdateCapacityControls();
        return panel;
    }

    /// <summary>
    /// Builds the job queue row, a combo box plus add, remove and clear buttons. The combo box
    /// holds the QueuedBatchJob objects themselves, so SelectedItem can be read back as a job.
    /// </summary>
    private Control BuildJobQueueRow()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8),
            Visible = _capabilities.SupportsMultipleJobQueue
        };
        panel.Controls.Add(new Label { Text = "ジョブキュー", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        _jobQueueInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _jobQueueInput.Width = 360;
        panel.Controls.Add(_jobQueueInput);
        _queueButton.Text = "現在の設定を追加";
        _queueButton.AutoSize = true;
        panel.Controls.Add(_queueButton);
        _removeQueuedJobButton.Text = "選択ジョブを外す";
        _removeQueuedJobButton.AutoSize = true;
        panel.Controls.Add(_removeQueuedJobButton);
        _clearJobQueueButton.Text = "キューを空にする";
        _clearJobQueueButton.AutoSize = true;
        panel.Controls.Add(_clearJobQueueButton);
        return panel;
    }

    /// <summary>
    /// Builds the format and quality row above the output folder, Start and Cancel row. Format
    /// index 0 is keep original, 1 JPEG, 2 PNG and 3 WebP, matching SelectedOutputFormat.
    /// </summary>
    private Control BuildSettingsRow()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2
        };

        _formatSettingsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 10)
        };
        _formatSettingsPanel.Controls.Add(new Label
        {
            Text = "出力形式",
            AutoSize = true,
            Padding = new Padding(0, 8, 6, 0)
        });
        _formatInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _formatInput.Items.AddRange(["元形式", "JPEG", "PNG", "WebP"]);
        _formatInput.SelectedIndex = 0;
        _formatInput.Width = 120;
        _formatSettingsPanel.Controls.Add(_formatInput);

        _formatSettingsPanel.Controls.Add(new Label
        {
            Text = "画質",
            AutoSize = true,
            Padding = new Padding(18, 8, 4, 0)
        });
        // Quality runs from 1 to 100 with a default of 85, matching the label text below. The
        // ValueChanged handler keeps the label in step after that.
        _qualityInput.Minimum = 1;
        _qualityInput.Maximum = 100;
        _qualityInput.Value = 85;
        _qualityInput.TickFrequency = 10;
        _qualityInput.SmallChange = 1;
        _qualityInput.LargeChange = 5;
        _qualityInput.AutoSize = false;
        _qualityInput.Width = 280;
        _qualityInput.Height = 48;
        _qualityInput.Margin = new Padding(4, 0, 4, 0);
        _qualityInput.TickStyle = TickStyle.BottomRight;
        _formatSettingsPanel.Controls.Add(_qualityInput);

        _qualityValueLabel.Text = "85";
        _qualityValueLabel.AutoSize = false;
        _qualityValueLabel.TextAlign = ContentAlignment.MiddleCenter;
        _qualityValueLabel.Width = 42;
        _qualityValueLabel.Height = 30;
        _qualityValueLabel.Font = new Font(Font, FontStyle.Bold);
        _qualityValueLabel.BackColor = Color.FromArgb(240, 244, 249);
        _qualityValueLabel.Margin = new Padding(2, 2, 0, 0);
        _formatSettingsPanel.Controls.Add(_qualityValueLabel);
        _formatSettingsPanel.Controls.Add(new Label
        {
            Text = "小容量  ←  →  高画質",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Padding = new Padding(6, 8, 0, 0)
        });
        _qualityPreviewButton.Text = "画質を比較";
        _qualityPreviewButton.AutoSize = true;
        _qualityPreviewButton.Margin = new Padding(12, 1, 0, 0);
        _toolTip.SetToolTip(
            _qualityPreviewButton,
            "選択した画像を現在のJPEGまたはWebP画質で処理し、元画像と比較します。");
        _formatSettingsPanel.Controls.Add(_qualityPreviewButton);

        panel.Controls.Add(_formatSettingsPanel, 0, 0);

        var output = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 6
        };
        output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        output.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        output.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        output.Controls.Add(new Label
        {
            Text = "保存先",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 8, 0)
        }, 0, 0);
        _outputFolderText.Dock = DockStyle.Fill;
        // Read-only, so the folder can only come from the folder dialog. An empty value means no
        // output folder was chosen.
        _outputFolderText.ReadOnly = true;
        _outputFolderText.PlaceholderText = "未指定時は入力元の隣に LocalImageTool_Output を作成";
        output.Controls.Add(_outputFolderText, 1, 0);

        _outputButton.Text = "保存先を選択";
        _outputButton.AutoSize = true;
        output.Controls.Add(_outputButton, 2, 0);
        _startButton.Text = "処理を開始";
        _startButton.AutoSize = true;
        _startButton.Margin = new Padding(16, 0, 0, 0);
        _startButton.Padding = new Padding(10, 4, 10, 4);
        _startButton.FlatStyle = FlatStyle.Flat;
        _startButton.FlatAppearance.BorderSize = 0;
        _startButton.BackColor = Color.FromArgb(0, 95, 184);
        _startButton.ForeColor = Color.White;
        output.Controls.Add(_startButton, 3, 0);
        _cancelButton.Text = "キャンセル";
        _cancelButton.AutoSize = true;
        output.Controls.Add(_cancelButton, 4, 0);

        panel.Controls.Add(output, 0, 1);
        return panel;
    }

    /// <summary>
    /// Status and detail share one line, with the progress bar spanning both columns below.
    /// </summary>
    private Control BuildProgressRow()
    {
        var status = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(0, 0, 12, 8),
            Margin = new Padding(0, 8, 0, 0)
        };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
        status.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        status.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _statusLabel.Text = "ファイルを追加するか、ここへドロップしてください。";
        _statusLabel.AutoSize = true;
        _statusLabel.Margin = new Padding(0, 0, 0, 4);
        _detailLabel.AutoSize = true;
        _detailLabel.ForeColor = Color.DimGray;
        _detailLabel.Anchor = AnchorStyles.Right;
        _detailLabel.Margin = new Padding(0, 0, 0, 4);
        _progressBar.Dock = DockStyle.Top;
        _progressBar.Height = 20;
        _progressBar.MinimumSize = new Size(0, 20);
        _progressBar.Margin = new Padding(0, 8, 0, 4);
        status.Controls.Add(_statusLabel, 0, 0);
        status.Controls.Add(_detailLabel, 1, 0);
        status.Controls.Add(_progressBar, 0, 1);
        status.SetColumnSpan(_progressBar, 2);
        return status;
    }

    /// <summary>
    /// Connects every control to its handler. Nearly every setting that changes output size or
    /// names calls ScheduleEstimate, which debounces into RefreshEstimatesAsync. The async lambdas
    /// resume on the UI thread, so their continuations may touch controls directly.
    /// </summary>
    private void WireEvents()
    {
        _addButton.Click += (_, _) => SelectFiles();
        _addFolderButton.Click += async (_, _) => await SelectFolderAsync();
        _clearButton.Click += (_, _) => ClearFiles();
        _outputButton.Click += (_, _) => SelectOutputFolder();
        _startButton.Click += async (_, _) => await StartProcessingAsync();
        // Cancel only signals the shared source. The running method notices it, and
        // CompleteProcessingState restores the controls.
        _cancelButton.Click += (_, _) => _cancellation?.Cancel();
        _queueButton.Click += async (_, _) => await QueueCurrentJobAsync();
        _removeQueuedJobButton.Click += (_, _) => RemoveSelectedQueuedJob();
        _clearJobQueueButton.Click += (_, _) => ClearQueuedJobs();
        _previewButton.Click += async (_, _) => await ShowComparisonPreviewAsync();
        // Both preview buttons call the same method. The enable rules in UpdateControls differ, so
        // each button is available only in the mode it checks.
        _qualityPreviewButton.Click += async (_, _) => await ShowComparisonPreviewAsync();
        _jobQueueInput.SelectedIndexChanged += (_, _) => UpdateControls();
        _fileList.SelectedIndexChanged += (_, _) => UpdateControls();
        // The format affects output extensions and control enablement as well as size, so names
        // are refreshed before a new estimate is scheduled.
        _formatInput.SelectedIndexChanged += (_, _) => { UpdateControls(); RefreshOutputNamePreviews(); ScheduleEstimate(); };
        _qualityInput.ValueChanged += (_, _) =>
        {
            _qualityValueLabel.Text = _qualityInput.Value.ToString();
            ScheduleEstimate();
        };
        _resizeModeInput.SelectedIndexChanged += (_, _) => { UpdateResizeControls(); ScheduleEstimate(); };
        _resizeWidthInput.ValueChanged += (_, _) => ScheduleEstimate();
        _resizeHeightInput.ValueChanged += (_, _) => ScheduleEstimate();
        _fitModeInput.SelectedIndexChanged += (_, _) => ScheduleEstimate();
        _allowUpscaleInput.CheckedChanged += (_, _) => ScheduleEstimate();
        _resamplingInput.SelectedIndexChanged += (_, _) => ScheduleEstimate();
        _removeCameraInput.CheckedChanged += (_, _) => ScheduleEstimate();
        _removeCaptureInput.CheckedChanged += (_, _) => ScheduleEstimate();
        _removeGpsInput.CheckedChanged += (_, _) => ScheduleEstimate();
        // Turning photo naming on needs the planner, which runs inside the estimate. Turning it
        // off restores names from the original file names at once.
        _photoNamingInput.CheckedChanged += (_, _) =>
        {
            UpdateControls();
            if (_photoNamingInput.Checked)
            {
                ScheduleEstimate();
            }
            else
            {
                RefreshOutputNamePreviews();
            }
        };
        _namingPresetInput.SelectedIndexChanged += (_, _) => ScheduleEstimate();
        _namingDelimiterInput.SelectedIndexChanged += (_, _) => ScheduleEstimate();
        _customNamingPatternInput.CheckedChanged += (_, _) =>
        {
            UpdateControls();
            ScheduleEstimate();
        };
        _namingPatternInput.TextChanged += (_, _) => ScheduleEstimate();
        _missingValueInput.TextChanged += (_, _) => ScheduleEstimate();
        _capacityModeInput.SelectedIndexChanged += (_, _) =>
        {
            UpdateCapacityControls();
            ScheduleEstimate();
        };
        _capacityValueInput.ValueChanged += (_, _) => ScheduleEstimate();
        _qualityProtectionInput.CheckedChanged += (_, _) => ScheduleEstimate();
        // Choosing a usage preset writes several inputs, and each input's own handler schedules
        // the estimate.
        _presetInput.SelectedIndexChanged += (_, _) => ApplySelectedPreset();
        _savedPresetInput.TextChanged += (_, _) => UpdateControls();
        _savePresetButton.Click += (_, _) => SaveCurrentPreset();
        _loadPresetButton.Click += (_, _) => LoadSelectedPreset();
        _deletePresetButton.Click += (_, _) => DeleteSelectedPreset();
        // Stops the timer first, so one debounce period produces exactly one estimate run.
        _estimateTimer.Tick += async (_, _) =>
        {
            _estimateTimer.Stop();
            await RefreshEstimatesAsync();
        };
        _fileList.RetrieveVirtualItem += RetrieveVirtualItem;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
        FormClosing += OnFormClosing;
        WireFinishingEvents();
    }

    /// <summary>
    /// Lets the user pick several files. The filter lists both extension sets, and AddFiles checks
    /// the chosen files again.
    /// </summary>
    private void SelectFiles()
    {
        using var dialog = new OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
            Title = "処理する画像・GIF・動画を選択",
            Filter = "対応ファイル|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif;*.mov;*.webm;*.mp4;*.avi;*.mkv;*.m4v;*.mpeg;*.mpg;*.wmv;*.mts;*.m2ts;*.3gp;*.flv;*.ts|すべてのファイル|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            AddFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Starts the dialog at the current output folder only if that folder still exists.
    /// </summary>
    private void SelectOutputFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "出力先フォルダを選択",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(_outputFolderText.Text) ? _outputFolderText.Text : string.Empty
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _outputFolderText.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Returns early for editions without folder support or during a run; otherwise it hands the
    /// chosen root to AddFolderAsync.
    /// </summary>
    private async Task SelectFolderAsync()
    {
        if (!_capabilities.SupportsRecursiveFolders || _isProcessing)
        {
            return;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = "サブフォルダを含めて処理するフォルダを選択",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            await AddFolderAsync(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Scans a folder tree off the UI thread and adds matching files together with their relative
    /// subfolders. Estimation is stopped and the add and start buttons are disabled during the
    /// scan. UpdateControls in the finally block restores them even when the scan fails.
    /// </summary>
    private async Task AddFolderAsync(string rootDirectory)
    {
        if (!_capabilities.SupportsRecursiveFolders || _isProcessing)
        {
            return;
        }

        CancelEstimation();
        _addButton.Enabled = false;
        _addFolderButton.Enabled = false;
        _startButton.Enabled = false;
        _statusLabel.Text = "フォルダ内の対応ファイルを検索しています…";
        _detailLabel.Text = string.Empty;

        try
        {
            string root;
            List<string> exclusions;
            HashSet<string> allowedExtensions;
            IReadOnlyList<DiscoveredFile> discovered;
            try
            {
                root = Path.GetFullPath(rootDirectory);
                // Excludes the default output folder under this root and any chosen output folder,
                // so outputs from earlier runs are not imported again as inputs.
                exclusions = [Path.Combine(root, "LocalImageTool_Output")];
                if (!string.IsNullOrWhiteSpace(_outputFolderText.Text))
                {
                    exclusions.Add(_outputFolderText.Text);
                }
                allowedExtensions = new(ImageExtensions, StringComparer.OrdinalIgnoreCase);
                allowedExtensions.UnionWith(RenameOnlyExtensions);
                // Discovery runs on the thread pool. AddDiscoveredFiles resumes on the UI thread
                // because the await captures the form's synchronization context.
                discovered = await Task.Run(() => RecursiveFileDiscovery.Discover(root, allowedExtensions, exclusions));
                AddDiscoveredFiles(root, discovered);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // I/O, permission and bad-path errors become a status message. Other exceptions
                // are not caught here.
                _statusLabel.Text = "フォルダを追加できませんでした。";
                _detailLabel.Text = exception.Message;
            }
        }
        finally
        {
            UpdateControls();
        }
    }

    /// <summary>
    /// Adds discovered files and skips paths that are already selected. Each row keeps the import
    /// root and relative directory so ResolveOutputDirectory can mirror the folder tree. For
    /// example, root C:\Photos with a reported relative directory trip later resolves to
    /// C:\Photos\LocalImageTool_Output\trip when no output folder is chosen.
    /// </summary>
    private void AddDiscoveredFiles(string root, IReadOnlyList<DiscoveredFile> discovered)
    {
        int added = 0;
        int duplicates = 0;
        foreach (var file in discovered)
        {
            if (!_selectedPaths.Add(file.FullPath))
            {
                duplicates++;
                continue;
            }
            // Discovery returns only allowed extensions, so anything that is not an image
            // extension is treated as rename-only here.
            var kind = ImageExtensions.Contains(Path.GetExtension(file.FullPath))
                ? ProcessingFileKind.Image
                : ProcessingFileKind.FileRename;
            _files.Add(new SelectedFileRow(file.FullPath, kind, root, file.RelativeDirectory));
            added++;
        }
        RefreshVirtualList();
        _statusLabel.Text = added > 0 ? $"フォルダから{added:N0}件追加しました。" : "追加できるファイルがありませんでした。";
        _detailLabel.Text = duplicates > 0 ? $"重複 {duplicates:N0}件" : string.Empty;
        if (added > 0)
        {
            ScheduleEstimate();
        }
    }

    /// <summary>
    /// Adds individually chosen or dropped files with no import root, so ResolveOutputDirectory
    /// returns null for them unless an output folder is chosen. Missing files, unknown extensions
    /// and duplicates count as excluded, while HEIC and HEIF files are counted separately so the
    /// user sees why they were skipped. For example, a.jpg, a.jpg again, b.heic and c.txt give 1
    /// added, 1 HEIC and 2 excluded.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        var added = 0;
        var excluded = 0;
        var heicExcluded = 0;
        foreach (var path in paths)
        {
            if (!File.Exists(path))
            {
                excluded++;
                continue;
            }
            // Normalizing to a full path makes differently written paths to the same file hit the
            // same _selectedPaths entry.
            var fullPath = Path.GetFullPath(path);
            var extension = Path.GetExtension(fullPath);
            if (extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase))
            {
                heicExcluded++;
                continue;
            }

            ProcessingFileKind? kind = ImageExtensions.Contains(extension)
                ? ProcessingFileKind.Image
                : RenameOnlyExtensions.Contains(extension)
                    ? ProcessingFileKind.FileRename
                    : null;
            // Add runs only for supported kinds, so an unsupported file never enters
            // _selectedPaths.
            if (kind is null || !_selectedPaths.Add(fullPath))
            {
                excluded++;
                continue;
            }
            _files.Add(new SelectedFileRow(fullPath, kind.Value, null, ""));
            added++;
        }
        RefreshVirtualList();
        _statusLabel.Text = added > 0 ? $"{added:N0}件追加しました。" : "追加できるファイルがありませんでした。";
        var notices = new List<string>();
        if (heicExcluded > 0)
        {
            notices.Add($"HEIC / HEIFは現在対応していません（{heicExcluded:N0}件）");
        }
        if (excluded > 0)
        {
            notices.Add($"除外 {excluded:N0}件");
        }
        // When nothing was skipped, the joined notices are empty, which clears any older message.
        _detailLabel.Text = string.Join("、", notices);
        UpdateControls();
        if (added > 0)
        {
            ScheduleEstimate();
        }
    }

    /// <summary>
    /// Resets the selection completely, including cached source bytes. Estimation is cancelled
    /// first, so a running estimate loses ownership and leaves the removed rows alone.
    /// </summary>
    private void ClearFiles()
    {
        CancelEstimation();
        _files.Clear();
        _selectedPaths.Clear();
        _sourceByteCache.Clear();
        RefreshVirtualList();
        _statusLabel.Text = "ファイルを追加してください。";
        _detailLabel.Text = string.Empty;
        UpdateControls();
    }

    /// <summary>
    /// Snapshots the current rows and settings as a job, and requires at least one row because the
    /// display name uses rows[0]; both callers check _files.Count first. Photo naming is planned
    /// now, with updateRows set so the rows show the planned names. The report directory is also
    /// resolved now, so later settings changes do not alter a queued job's requests.
    /// </summary>
    private async Task<QueuedBatchJob> CreateCurrentJobAsync(CancellationToken cancellationToken)
    {
        var requests = BuildProcessingRequests();
        requests = await ApplyPhotoNamingAsync(requests, cancellationToken, updateRows: true);
        var rows = _files.ToArray();
        // The display name is the current time as HH:mm:ss, then the row count such as 3件, then
        // the first file name such as a.jpg, joined by ・.
        var displayName = $"{DateTimeOffset.Now:HH:mm:ss}・{rows.Length:N0}件・{rows[0].Name}";
        return new QueuedBatchJob(
            Guid.NewGuid(),
            displayName,
            rows,
            requests.ToArray(),
            _capabilities.SupportsCsvReports && _csvReportInput.Checked,
            ResolveReportDirectory());
    }

    /// <summary>
    /// Moves the current selection into the queue after the user confirms the summary. It borrows
    /// the processing state and a cancellation source because photo-name planning can take time and
    /// can be cancelled. On success the file list is cleared so the next job can be assembled.
    /// </summary>
    private async Task QueueCurrentJobAsync()
    {
        if (_isProcessing || !_capabilities.SupportsMultipleJobQueue || _files.Count == 0 || !ConfirmCurrentJobSettings())
        {
            return;
        }

        CancelEstimation();
        _isProcessing = true;
        // The planner observes this token. CompleteProcessingState disposes it whether queueing
        // succeeds, fails or is cancelled.
        _cancellation = new CancellationTokenSource();
        UpdateControls();
        try
        {
            var job = await CreateCurrentJobAsync(_cancellation.Token);
            _queuedJobs.Add(job);
            // Clearing after Add leaves the rows held only by the queued job.
            ClearFiles();
            RefreshJobQueue(selectLast: true);
            _statusLabel.Text = $"ジョブをキューへ追加しました。待機中 {_queuedJobs.Count:N0}件。";
            _detailLabel.Text = job.DisplayName;
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "ジョブの追加をキャンセルしました。";
        }
        catch (Exception exception)
        {
            _statusLabel.Text = "ジョブをキューへ追加できませんでした。";
            _detailLabel.Text = exception.Message;
        }
        finally
        {
            CompleteProcessingState();
        }
    }

    /// <summary>
    /// Removes the job by Id and then rebuilds the list, which keeps the selection where it can.
    /// </summary>
    private void RemoveSelectedQueuedJob()
    {
        if (_isProcessing || _jobQueueInput.SelectedItem is not QueuedBatchJob job)
        {
            return;
        }
        _queuedJobs.RemoveAll(candidate => candidate.Id == job.Id);
        RefreshJobQueue();
        _statusLabel.Text = $"選択したジョブを外しました。待機中 {_queuedJobs.Count:N0}件。";
    }

    private void ClearQueuedJobs()
    {
        if (_isProcessing || _queuedJobs.Count == 0)
        {
            return;
        }
        _queuedJobs.Clear();
        RefreshJobQueue();
        _statusLabel.Text = "ジョブキューを空にしました。";
    }

    /// <summary>
    /// Rebuilds the combo box from _queuedJobs and restores the selection by job Id, because
    /// Items.Clear drops it. selectLast picks the newest job. Otherwise a job that no longer exists
    /// falls back to the first item, or to no selection when the queue is empty. For example,
    /// removing job 2 of 3 finds no index for its Id, so job 1 is selected.
    /// </summary>
    private void RefreshJobQueue(bool selectLast = false)
    {
        var selectedId = (_jobQueueInput.SelectedItem as QueuedBatchJob)?.Id;
        // BeginUpdate defers repainting while the items are replaced.
        _jobQueueInput.BeginUpdate();
        try
        {
            _jobQueueInput.Items.Clear();
            _jobQueueInput.Items.AddRange(_queuedJobs.Cast<object>().ToArray());
            var selectedIndex = selectLast
                ? _queuedJobs.Count - 1
                : _queuedJobs.FindIndex(job => job.Id == selectedId);
            _jobQueueInput.SelectedIndex = selectedIndex >= 0 ? selectedIndex : (_queuedJobs.Count > 0 ? 0 : -1);
        }
        finally
        {
            _jobQueueInput.EndUpdate();
        }
        UpdateControls();
    }

    /// <summary>
    /// Loads a job's rows into the visible list for the run and rebuilds both path lookups from
    /// them, replacing whatever rows were shown before.
    /// </summary>
    private void ShowJobRows(QueuedBatchJob job)
    {
        _files.Clear();
        _files.AddRange(job.Rows);
        _selectedPaths.Clear();
        foreach (var row in job.Rows)
        {
            _selectedPaths.Add(row.FullPath);
        }
        // ToDictionary throws on a repeated key. The _selectedPaths check at add time keeps paths
        // unique within a job.
        _processingRowsByPath = _files.ToDictionary(row => row.FullPath, StringComparer.OrdinalIgnoreCase);
        RefreshVirtualList();
    }

    /// <summary>
    /// Runs queued jobs in queue order, then the current selection as one last job, asking for
    /// confirmation only when there are current rows. The pipeline is built once for all jobs: the
    /// local pipeline, wrapped in the shared source cache when RAM caching is on, then in the daily
    /// quota check for this edition. Each job is shown, run, written back to its rows, optionally
    /// reported to CSV and removed from the queue. A cancelled job ends the loop.
    /// </summary>
    private async Task StartProcessingAsync()
    {
        if (_isProcessing || (_files.Count == 0 && _queuedJobs.Count == 0))
        {
            return;
        }
        if (_files.Count > 0 && !ConfirmCurrentJobSettings())
        {
            return;
        }

        // Stopping estimation here is enough, because ScheduleEstimate and RefreshEstimatesAsync
        // both return while _isProcessing is true.
        CancelEstimation();
        _isProcessing = true;
        _cancellation = new CancellationTokenSource();
        UpdateControls();
        try
        {
            QueuedBatchJob? currentJob = null;
            if (_files.Count > 0)
            {
                currentJob = await CreateCurrentJobAsync(_cancellation.Token);
            }
            var jobs = _queuedJobs.ToList();
            if (currentJob is not null)
            {
                jobs.Add(currentJob);
            }

            // Performance settings are read once per Start and size the byte cache before any
            // pipeline uses it.
            var performance = ProPerformancePolicy.ResolveCurrent();
            ConfigureSourceByteCache(performance);
            // Editions without performance optimization process one file at a time, whatever the
            // policy allows.
            var maxConcurrency = _capabilities.SupportsPerformanceOptimization ? performance.MaxConcurrency : 1;
            IFileProcessingPipeline innerPipeline = new LocalFileProcessingPipeline();
            if (performance.RamCacheEnabled)
            {
                innerPipeline = new SharedSourceCachePipeline(innerPipeline, _sourceByteCache);
            }
            var pipeline = new QuotaEnforcedPipeline(
                innerPipeline,
                new DailyQuotaService(_edition),
                new DpapiDailyUsageStore());
            var batchProcessor = new BatchProcessor(pipeline);
            for (var jobIndex = 0; jobIndex < jobs.Count; jobIndex++)
            {
                // Checked between jobs, so a cancel that arrives during CSV writing or queue
                // refresh stops the next job from starting.
                _cancellation.Token.ThrowIfCancellationRequested();
                var job = jobs[jobIndex];
                var jobNumber = jobIndex + 1;
                ShowJobRows(job);
                // Rows keep status and error text from earlier runs or naming previews, so each
                // one is reset to waiting before this job starts.
                foreach (var row in _files)
                {
                    row.Status = "待機中";
                    row.Error = string.Empty;
                }
                _progressBar.Minimum = 0;
                _progressBar.Maximum = job.Requests.Count;
                _progressBar.Value = 0;
                RefreshVirtualList();
                _statusLabel.Text = $"ジョブ {jobNumber}/{jobs.Count} を開始します。";
                // CoalescingProgress hands UpdateProgress batches of reports rather than one call
                // per file. jobNumber is declared inside the loop, so each job's lambda shows its
                // own number.
                var coalescingProgress = new CoalescingProgress<ProcessingProgress>(
                    values => UpdateProgress(values, jobNumber, jobs.Count));
                var result = await batchProcessor.RunAsync(
                    job.Requests,
                    coalescingProgress,
                    _cancellation.Token,
                    maxConcurrency,
                    _capabilities.SupportsPerformanceOptimization);
                // Applies the final result list to the rows once more after the run. ApplyResult
                // overwrites, so rows already updated by progress simply receive the same values.
                ApplyFinalResults(result.Files);
                _statusLabel.Text = result.WasCanceled
                    ? $"ジョブ {jobNumber}/{jobs.Count} をキャンセルしました。成功済み {result.SucceededCount}件は保存されています。"
                    : $"ジョブ {jobNumber}/{jobs.Count} 完了。成功 {result.SucceededCount}件、失敗 {result.FailedCount}件。";
                // Shows bytes as MB with one decimal; for example, 5,242,880 bytes gives 5.0 MB.
                // Zero output clears the detail line.
                _detailLabel.Text = result.TotalOutputBytes > 0
                    ? $"出力合計 {result.TotalOutputBytes / 1024d / 1024d:N1} MB"
                    : string.Empty;
                // A CSV failure is reported in the detail line but does not fail the job or stop
                // later jobs.
                if (job.CreateCsvReport)
                {
                    try
                    {
                        var reportPath = await Task.Run(() =>
                            CsvBatchReportWriter.Write(job.ReportDirectory, result, DateTimeOffset.Now));
                        _detailLabel.Text = $"{_detailLabel.Text}  レポート: {Path.GetFileName(reportPath)}".Trim();
                    }
                    catch (Exception reportException)
                    {
                        _detailLabel.Text = $"{_detailLabel.Text}  CSVレポートのみ作成できませんでした: {reportException.Message}".Trim();
                    }
                }
                // Removes the job even when it was cancelled, so the next Start does not run it
                // again.
                _queuedJobs.RemoveAll(candidate => candidate.Id == job.Id);
                RefreshJobQueue();
                if (result.WasCanceled)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation thrown anywhere in the loop, such as the check between jobs or
            // the photo-name planning in CreateCurrentJobAsync.
            _statusLabel.Text = "キャンセルしました。";
            _detailLabel.Text = "検証済みの出力は残されています。";
        }
        catch (Exception exception)
        {
            _statusLabel.Text = "バッチ処理を完了できませんでした。";
            _detailLabel.Text = exception.Message;
        }
        finally
        {
            CompleteProcessingState();
        }
    }

    /// <summary>
    /// Applies a batch of coalesced progress reports without a repaint per row. It then updates the
    /// bar and labels from the last report and repaints the list once. An empty batch is ignored.
    /// </summary>
    private void UpdateProgress(
        IReadOnlyList<ProcessingProgress> progressBatch,
        int jobNumber,
        int jobCount)
    {
        if (progressBatch.Count == 0)
        {
            return;
        }

        foreach (var progress in progressBatch)
        {
            ApplyResult(progress.Result, false);
        }

        var latest = progressBatch[^1];
        // Clamped to Maximum because a ProgressBar throws when Value exceeds Maximum.
        _progressBar.Value = Math.Min(latest.CompletedCount, _progressBar.Maximum);
        _statusLabel.Text = $"ジョブ {jobNumber}/{jobCount} 処理中: {Path.GetFileName(latest.CurrentSourcePath)}";
        _detailLabel.Text = $"{latest.CompletedCount} / {latest.TotalCount}";
        RefreshVirtualList();
        UpdateFinishingControls();
    }

    private void ApplyFinalResults(IEnumerable<FileProcessingResult> results)
    {
        foreach (var result in results)
        {
            ApplyResult(result, false);
        }

        RefreshVirtualList();
        UpdateFinishingControls();
    }

    /// <summary>
    /// Copies one result onto its row. The row is found by source path through
    /// _processingRowsByPath during runs, or by a case-insensitive scan otherwise, and results for
    /// rows no longer listed are ignored. The output name falls back from the final name to the
    /// output file name to the original name. Passing refresh as false lets callers apply many
    /// results and repaint once.
    /// </summary>
    private void ApplyResult(FileProcessingResult result, bool refresh = true)
    {
        var row = _processingRowsByPath?.GetValueOrDefault(result.Request.SourcePath)
            ?? _files.FirstOrDefault(file => string.Equals(
                file.FullPath,
                result.Request.SourcePath,
                StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            return;
        }
        row.LastRequest = result.Request;
        row.LastResult = result;
        row.OutputPath = result.OutputPath;
        // Keeps the name the naming step asked for, so the tooltip can show it beside a shortened
        // final name.
        row.RequestedOutputName = result.RequestedFileName ?? result.Request.EffectiveDesiredFileName;
        row.OutputName = result.FinalFileName ?? (result.OutputPath is null ? row.Name : Path.GetFileName(result.OutputPath));
        row.WasFileNameShortened = result.FileNameShortened;
        // Any status outside the four handled values is shown by its enum name.
        row.Status = result.Status switch
        {
            ProcessingStatus.Succeeded => FormatSuccessStatus(result),
            ProcessingStatus.Failed => "失敗",
            ProcessingStatus.Canceled => "キャンセル",
            ProcessingStatus.Pending => "未処理",
            _ => result.Status.ToString()
        };
        row.Error = result.ErrorMessage ?? string.Empty;
        if (refresh)
        {
            RefreshVirtualList();
            UpdateFinishingControls();
        }
    }

    /// <summary>
    /// Supplies one row to the virtual list on demand. An index outside _files produces a blank
    /// item instead of an out-of-range exception.
    /// </summary>
    private void RetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        if (e.ItemIndex < 0 || e.ItemIndex >= _files.Count)
        {
            e.Item = new ListViewItem();
            return;
        }
        var row = _files[e.ItemIndex];
        // Tooltip priority is the error text, then the requested-to-final name when the name was
        // shortened, then the output path, then the source path.
        var tooltip = string.IsNullOrWhiteSpace(row.Error)
            ? (row.WasFileNameShortened
                ? $"{row.RequestedOutputName} → {row.OutputName}"
                : row.OutputPath ?? row.FullPath)
            : row.Error;
        e.Item = new ListViewItem(row.Name) { ToolTipText = tooltip };
        e.Item.SubItems.Add(row.TypeLabel);
        e.Item.SubItems.Add(row.SizeLabel);
        e.Item.SubItems.Add(row.EstimatedSizeLabel);
        e.Item.SubItems.Add(row.OutputName);
        e.Item.SubItems.Add(row.Status);
    }

    private void RefreshVirtualList()
    {
        _fileList.VirtualListSize = _files.Count;
        _fileList.Invalidate();
        _countLabel.Text = $"{_files.Count:N0}件";
    }

    /// <summary>
    /// Recomputes every control's Enabled state from _isProcessing, the edition's capabilities, the
    /// chosen cards and the current mode indices. Nearly every state change calls it, so new
    /// controls belong here. The quality slider works only in fixed-quality mode (index 0), and the
    /// capacity box and quality protection only in the other modes. The height and fit controls
    /// work only in width-by-height mode (index 2). It ends by refreshing section visibility and
    /// the result buttons.
    /// </summary>
    private void UpdateControls()
    {
        var canChooseFreeOperation = _edition is ProductEdition.Free;
        var formatSelected = IsFormatOperationSelected;
        var resizeSelected = IsResizeOperationSelected;
        var metadataSelected = IsMetadataOperationSelected;
        _addButton.Enabled = !_isProcessing;
        _addFolderButton.Enabled = !_isProcessing && _capabilities.SupportsRecursiveFolders;
        _clearButton.Enabled = !_isProcessing && _files.Count > 0;
        _outputButton.Enabled = !_isProcessing;
        _formatInput.Enabled = !_isProcessing && formatSelected;
        _qualityInput.Enabled = !_isProcessing && formatSelected && _capacityModeInput.SelectedIndex == 0;
        // Usage presets are disabled in the Free edition, where EnsureOperationsSelected also does
        // nothing.
        _presetInput.Enabled = !_isProcessing && !canChooseFreeOperation;
        _capacityModeInput.Enabled = !_isProcessing && formatSelected;
        _capacityValueInput.Enabled = !_isProcessing && formatSelected && _capacityModeInput.SelectedIndex > 0;
        _qualityProtectionInput.Enabled = !_isProcessing && formatSelected && _capacityModeInput.SelectedIndex > 0;
        _csvReportInput.Enabled = !_isProcessing && _capabilities.SupportsCsvReports;
        _savedPresetInput.Enabled = !_isProcessing && _capabilities.SupportsPresetSaving;
        _savePresetButton.Enabled = !_isProcessing && _capabilities.SupportsPresetSaving;
        // Load and delete need a non-blank name in the preset box.
        _loadPresetButton.Enabled = !_isProcessing && _capabilities.SupportsPresetSaving && !string.IsNullOrWhiteSpace(_savedPresetInput.Text);
        _deletePresetButton.Enabled = _loadPresetButton.Enabled;
        _resizeModeInput.Enabled = !_isProcessing && resizeSelected;
        _resizeWidthInput.Enabled = !_isProcessing && resizeSelected && _resizeModeInput.SelectedIndex > 0;
        _resizeHeightInput.Enabled = !_isProcessing && resizeSelected && _resizeModeInput.SelectedIndex == 2;
        _fitModeInput.Enabled = !_isProcessing && resizeSelected && _resizeModeInput.SelectedIndex == 2;
        _allowUpscaleInput.Enabled = !_isProcessing && resizeSelected && _resizeModeInput.SelectedIndex > 0;
        _resamplingInput.Enabled = !_isProcessing && resizeSelected && _resizeModeInput.SelectedIndex > 0;
        _removeCameraInput.Enabled = !_isProcessing && metadataSelected;
        _removeCaptureInput.Enabled = !_isProcessing && metadataSelected;
        _removeGpsInput.Enabled = !_isProcessing && metadataSelected;
        _photoNamingInput.Enabled = !_isProcessing && _capabilities.SupportsPhotoNaming;
        var photoNamingActive = !_isProcessing && IsPhotoNamingActive;
        _namingPresetInput.Enabled = photoNamingActive && !_customNamingPatternInput.Checked;
        _namingDelimiterInput.Enabled = photoNamingActive && !_customNamingPatternInput.Checked;
        _customNamingPatternInput.Enabled = photoNamingActive && _capabilities.SupportsAdvancedNaming;
        _namingPatternInput.Enabled = photoNamingActive && _customNamingPatternInput.Checked;
        _missingValueInput.Enabled = photoNamingActive;
        _jobQueueInput.Enabled = !_isProcessing && _capabilities.SupportsMultipleJobQueue && _queuedJobs.Count > 0;
        _queueButton.Enabled = !_isProcessing && _capabilities.SupportsMultipleJobQueue && _files.Count > 0;
        _removeQueuedJobButton.Enabled = !_isProcessing && _capabilities.SupportsMultipleJobQueue && _jobQueueInput.SelectedItem is QueuedBatchJob;
        _clearJobQueueButton.Enabled = !_isProcessing && _capabilities.SupportsMultipleJobQueue && _queuedJobs.Count > 0;
        // Start needs the workspace to be shown, at least one card checked, and something to run,
        // either current rows or queued jobs.
        _startButton.Enabled = _workspaceVisible
            && !_isProcessing
            && HasSelectedOperation
            && (_files.Count > 0 || _queuedJobs.Count > 0);
        _cancelButton.Enabled = _isProcessing;
        // Both previews need exactly one selected row; -1 stands for none or several.
        var selectedIndex = _fileList.SelectedIndices.Count == 1 ? _fileList.SelectedIndices[0] : -1;
        _previewButton.Enabled = !_isProcessing
            && resizeSelected
            && selectedIndex >= 0
            && selectedIndex < _files.Count
            && _files[selectedIndex].Kind == ProcessingFileKind.Image;
        _qualityPreviewButton.Enabled = !_isProcessing
            && formatSelected
            && _capacityModeInput.SelectedIndex == 0
            && IsQualityPreviewAvailable(selectedIndex);
        UpdateWorkflowVisibility();
        UpdateFinishingControls();
    }

    /// <summary>
    /// Renders a before-and-after comparison for the single selected image row and shows it in a
    /// modal dialog. Requests are built for all rows and the selected index is taken, so
    /// batch-total capacity allocation is reflected in the preview. It borrows the shared
    /// processing state, which disables other actions until CompleteProcessingState reschedules the
    /// estimate that CancelEstimation stopped.
    /// </summary>
    private async Task ShowComparisonPreviewAsync()
    {
        if (_isProcessing || _fileList.SelectedIndices.Count != 1)
        {
            return;
        }
        var selectedIndex = _fileList.SelectedIndices[0];
        if (selectedIndex < 0 || selectedIndex >= _files.Count || _files[selectedIndex].Kind != ProcessingFileKind.Image)
        {
            return;
        }
        CancelEstimation();
        _isProcessing = true;
        _cancellation = new CancellationTokenSource();
        UpdateControls();
        _statusLabel.Text = "比較プレビューを作成しています。";
        _detailLabel.Text = _files[selectedIndex].Name;
        try
        {
            var request = BuildProcessingRequests()[selectedIndex];
            var preview = await new ImageComparisonPreviewRenderer()
                .RenderAsync(request, 1400, _cancellation.Token);
            // The suffixes add the quality used, whether quality protection applied, and a note
            // when the size target was missed.
            var qualityText = preview.EffectiveQuality is null ? string.Empty : $" / Q{preview.EffectiveQuality}";
            var protectionText = preview.QualityProtectionApplied ? " / 品質保護" : string.Empty;
            var targetText = preview.TargetCapacityMet ? string.Empty : " / 容量未達";
            // The using declaration disposes the dialog after ShowDialog returns and the try block
            // ends.
            using var dialog = new ComparisonPreviewForm(
                _files[selectedIndex].Name,
                ComparisonPreviewForm.ImageFromBytes(preview.OriginalPng),
                ComparisonPreviewForm.ImageFromBytes(preview.ProcessedPng),
                $"{preview.OriginalWidth:N0} × {preview.OriginalHeight:N0}",
                $"{preview.ProcessedWidth:N0} × {preview.ProcessedHeight:N0} / {preview.OutputBytes / 1024d:N0} KB{qualityText}{protectionText}{targetText}");
            _statusLabel.Text = "比較プレビューを作成しました。";
            _detailLabel.Text = _files[selectedIndex].Name;
            dialog.ShowDialog(this);
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "比較プレビューをキャンセルしました。";
            _detailLabel.Text = string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only I/O, permission, argument and invalid-operation errors are shown here; other
            // exceptions propagate.
            _statusLabel.Text = "比較プレビューを作成できませんでした。";
            _detailLabel.Text = exception.Message;
        }
        finally
        {
            CompleteProcessingState(scheduleEstimate: true);
        }
    }

    /// <summary>
    /// Builds one request per row, in row order, from the cards and inputs. An unchecked card means
    /// neutral values: keep original format, quality 85, no resize, no metadata removal and no
    /// capacity options. The quality value fills two argument positions. In total-capacity mode the
    /// allocator rewrites the list with per-file targets. The KB value becomes bytes, so 2,000 KB
    /// becomes 2,048,000, and checked arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    private List<ProcessingFileRequest> BuildProcessingRequests()
    {
        var formatEnabled = IsFormatOperationSelected;
        var resizeEnabled = IsResizeOperationSelected;
        var metadataEnabled = IsMetadataOperationSelected;
        var requests = _files.Select(file => new ProcessingFileRequest(
            file.FullPath,
            file.Kind,
            ResolveOutputDirectory(file),
            file.Name,
            _edition,
            formatEnabled ? _qualityInput.Value : 85,
            formatEnabled ? SelectedOutputFormat : ImageOutputFormat.KeepOriginal,
            formatEnabled ? _qualityInput.Value : 85,
            resizeEnabled ? BuildResizeOptions() : null,
            metadataEnabled ? SelectedMetadataRemoval : ImageMetadataRemoval.None,
            formatEnabled ? BuildCapacityOptions() : null)).ToList();
        if (formatEnabled && _capacityModeInput.SelectedIndex == 3)
        {
            requests = BatchCapacityAllocator.ApplyTotalTarget(
                requests,
                checked((long)_capacityValueInput.Value * 1024L),
                _qualityProtectionInput.Checked).ToList();
        }
        return requests;
    }

    /// <summary>
    /// Picks each row's output folder in three steps. First the chosen folder, plus the row's
    /// relative subfolder for folder imports. Otherwise LocalImageTool_Output under the import
    /// root, plus that subfolder. Otherwise null for individually added files. For example, import
    /// root C:\Photos with relative folder trip and no chosen folder gives
    /// C:\Photos\LocalImageTool_Output\trip.
    /// </summary>
    private string? ResolveOutputDirectory(SelectedFileRow file)
    {
        if (!string.IsNullOrWhiteSpace(_outputFolderText.Text))
        {
            return string.IsNullOrEmpty(file.RelativeOutputDirectory)
                ? _outputFolderText.Text
                : Path.Combine(_outputFolderText.Text, file.RelativeOutputDirectory);
        }
        if (string.IsNullOrWhiteSpace(file.ImportRoot))
        {
            return null;
        }
        var root = Path.Combine(file.ImportRoot, "LocalImageTool_Output");
        return string.IsNullOrEmpty(file.RelativeOutputDirectory)
            ? root
            : Path.Combine(root, file.RelativeOutputDirectory);
    }

    /// <summary>
    /// CSV reports go to the chosen folder, else to LocalImageTool_Output under the first row that
    /// has an import root, else to the folder OutputDirectoryResolver gives for the first row.
    /// Requires at least one row.
    /// </summary>
    private string ResolveReportDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_outputFolderText.Text))
        {
            return Path.GetFullPath(_outputFolderText.Text);
        }
        var importRoot = _files.FirstOrDefault(file => !string.IsNullOrWhiteSpace(file.ImportRoot));
        return importRoot is null
            ? OutputDirectoryResolver.Resolve(_files[0].FullPath)
            : Path.Combine(importRoot.ImportRoot!, "LocalImageTool_Output");
    }

    /// <summary>
    /// Photo naming counts only when the format card is checked, the capability is present and the
    /// checkbox is ticked. Naming that is hidden or unticked never affects requests.
    /// </summary>
    private bool IsPhotoNamingActive => IsFormatOperationSelected && _capabilities.SupportsPhotoNaming && _photoNamingInput.Checked;

    /// <summary>
    /// Turns the naming inputs into a pattern. A custom pattern applies only with advanced naming
    /// and the custom box ticked; otherwise the preset index picks a template joined by the
    /// delimiter. Doubled braces in the interpolated strings produce literal braces. So preset 0
    /// with an underscore gives {yyyy}{MM}{dd}_{HH}{mm}{ss}_{seq}, and preset 1 with no delimiter
    /// gives {yyyy}{MM}{dd}{original}.
    /// </summary>
    private PhotoNamingOptions BuildPhotoNamingOptions()
    {
        var delimiter = _namingDelimiterInput.SelectedIndex switch
        {
            1 => "-",
            2 => string.Empty,
            _ => "_"
        };
        var pattern = _capabilities.SupportsAdvancedNaming && _customNamingPatternInput.Checked
            ? _namingPatternInput.Text
            : _namingPresetInput.SelectedIndex switch
            {
                1 => $"{{yyyy}}{{MM}}{{dd}}{delimiter}{{original}}",
                2 => $"{{yyyy}}{{MM}}{{dd}}{delimiter}{{seq}}{delimiter}{{original}}",
                _ => $"{{yyyy}}{{MM}}{{dd}}{delimiter}{{HH}}{{mm}}{{ss}}{delimiter}{{seq}}"
            };
        return new PhotoNamingOptions(pattern, _missingValueInput.Text);
    }

    /// <summary>
    /// Returns the requests unchanged unless photo naming is active. Otherwise the planner returns
    /// one item per request, holding the updated request and its desired file name. With updateRows
    /// set, row i receives item i's name with the output extension applied, which relies on the
    /// plan keeping request order.
    /// </summary>
    private async Task<List<ProcessingFileRequest>> ApplyPhotoNamingAsync(
        List<ProcessingFileRequest> requests,
        CancellationToken cancellationToken,
        bool updateRows)
    {
        if (!IsPhotoNamingActive)
        {
            return requests;
        }
        var plan = await PhotoNamingPlanner.CreatePlanAsync(requests, BuildPhotoNamingOptions(), cancellationToken);
        if (updateRows)
        {
            for (var index = 0; index < plan.Count; index++)
            {
                _files[index].OutputName = PreviewOutputName(plan[index].DesiredFileName, plan[index].Request.Kind);
                _files[index].Status = "待機中";
                _files[index].Error = string.Empty;
            }
            RefreshVirtualList();
        }
        return plan.Select(item => item.Request).ToList();
    }

    /// <summary>
    /// Gives the cache a budget of 0 when RAM caching is off. The per-file size limit is passed
    /// through either way.
    /// </summary>
    private void ConfigureSourceByteCache(ProPerformanceSettings performance)
    {
        _sourceByteCache.Configure(
            performance.RamCacheEnabled ? performance.SourceCacheBudgetBytes : 0,
            performance.MaximumCachedFileBytes);
    }

    /// <summary>
    /// Debounces estimates by restarting the 650 ms timer and cancelling any estimate already
    /// running, so a burst of edits leads to one fresh run. It does nothing during a run or when
    /// the list is empty.
    /// </summary>
    private void ScheduleEstimate()
    {
        if (_isProcessing || _files.Count == 0)
        {
            return;
        }
        _estimateTimer.Stop();
        _estimateCancellation?.Cancel();
        _estimateTimer.Start();
    }

    /// <summary>
    /// Stops both the pending and the running estimate and clears the estimating flags. Unlike
    /// ScheduleEstimate, it also disposes and releases the source, so the old run's ReferenceEquals
    /// checks fail and that run leaves the rows alone.
    /// </summary>
    private void CancelEstimation()
    {
        _estimateTimer.Stop();
        _estimateCancellation?.Cancel();
        _estimateCancellation?.Dispose();
        _estimateCancellation = null;
        foreach (var file in _files)
        {
            file.IsEstimating = false;
        }
    }

    /// <summary>
    /// Estimates output size for every row. It takes ownership of _estimateCancellation, builds
    /// requests and naming plans, then estimates rows in parallel into an array indexed like
    /// _files. Each step that touches rows or labels first checks that this run still owns the
    /// field, so a newer run or CancelEstimation quietly retires it. Only the current owner
    /// disposes its source, and a taking-over run disposes the previous one.
    /// </summary>
    private async Task RefreshEstimatesAsync()
    {
        if (_isProcessing || !_workspaceVisible || _files.Count == 0 || !HasSelectedOperation)
        {
            return;
        }
        // Cancelling the previous source stops its parallel loop. Disposing it here is why the old
        // run must not dispose it again.
        _estimateCancellation?.Cancel();
        _estimateCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _estimateCancellation = cancellation;
        List<ProcessingFileRequest> requests;
        try
        {
            requests = BuildProcessingRequests();
            // Naming plans are recomputed with every estimate, so the output name previews follow
            // every naming change.
            requests = await ApplyPhotoNamingAsync(requests, cancellation.Token, updateRows: true);
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_estimateCancellation, cancellation))
            {
                _estimateCancellation = null;
            }
            cancellation.Dispose();
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            // Also catches OverflowException from the checked KB-to-byte conversion in
            // BuildProcessingRequests.
            _detailLabel.Text = $"推定できません: {exception.Message}";
            if (ReferenceEquals(_estimateCancellation, cancellation))
            {
                _estimateCancellation = null;
            }
            cancellation.Dispose();
            return;
        }
        foreach (var file in _files)
        {
            file.IsEstimating = true;
            file.EstimateError = string.Empty;
        }
        RefreshVirtualList();

        var estimator = new LocalFileProcessingPipeline();
        var performance = ProPerformancePolicy.ResolveCurrent();
        ConfigureSourceByteCache(performance);
        // Only the Pro edition estimates in parallel; the others use one worker.
        var maxConcurrency = _edition is ProductEdition.Pro ? performance.MaxConcurrency : 1;
        var results = new ImageSizeEstimate[requests.Count];
        var completedCount = 0;
        // Posts progress about every 5% of rows. For example, 100 rows give a step of 5, while
        // fewer than 40 rows give a step of 1, so every row reports.
        var progressStep = Math.Max(1, requests.Count / 20);
        var stopwatch = Stopwatch.StartNew();
        _detailLabel.Text = maxConcurrency > 1
            ? $"容量推定を並列実行しています（最大 {maxConcurrency}件）"
            : "容量推定を実行しています";
        try
        {
            await Parallel.ForEachAsync(
                Enumerable.Range(0, requests.Count),
                new ParallelOptions { CancellationToken = cancellation.Token, MaxDegreeOfParallelism = maxConcurrency },
                async (index, token) =>
                {
                    var request = requests[index];
                    // With RAM caching on, image sources are loaded through the shared cache and
                    // attached to the request, so the estimator receives the bytes from the cache.
                    if (performance.RamCacheEnabled
                        && request.Kind == ProcessingFileKind.Image
                        && request.CachedSourceBytes is null)
                    {
                        // Cancellation is rethrown. Read errors are ignored, and the request
                        // continues without cached bytes.
                        try
                        {
                            var sourceBytes = await _sourceByteCache
                                .GetOrLoadAsync(request.SourcePath, cancellation.Token)
                                .ConfigureAwait(false);
                            if (sourceBytes is not null)
                            {
                                request = request with { CachedSourceBytes = sourceBytes };
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                        {
                        }
                    }

                    results[index] = await estimator.EstimateInWorkerAsync(request, token).ConfigureAwait(false);
                    // Interlocked because workers finish concurrently on thread-pool threads.
                    var completed = Interlocked.Increment(ref completedCount);
                    if (completed == requests.Count || completed % progressStep == 0)
                    {
                        try
                        {
                            // Workers run off the UI thread, so label updates are posted with
                            // BeginInvoke and skipped if this run is stale or a processing run has
                            // begun. BeginInvoke throws InvalidOperationException once the window
                            // handle is gone, and that exception is swallowed.
                            BeginInvoke(() =>
                            {
                                if (ReferenceEquals(_estimateCancellation, cancellation) && !_isProcessing)
                                {
                                    _detailLabel.Text = $"容量推定 {completed:N0} / {requests.Count:N0}";
                                }
                            });
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                });

            // A newer estimate took over while this one was finishing, so the rows now belong to
            // that run.
            if (!ReferenceEquals(_estimateCancellation, cancellation))
            {
                return;
            }
            // A row with no result or no byte count is counted as a failure and left out of the
            // total.
            long totalBytes = 0;
            var failureCount = 0;
            for (var index = 0; index < results.Length; index++)
            {
                var estimate = results[index];
                var file = _files[index];
                file.IsEstimating = false;
                // A null estimate is recorded as a failure with its own message.
                if (estimate is null)
                {
                    file.EstimatedSize = null;
                    file.EstimatedQuality = null;
                    file.EstimateTargetMet = false;
                    file.EstimateError = "推定結果を取得できませんでした。";
                    failureCount++;
                    continue;
                }
                file.EstimatedSize = estimate.EstimatedBytes;
                file.EstimatedQuality = estimate.EffectiveQuality;
                file.EstimateTargetMet = estimate.TargetCapacityMet;
                file.EstimateError = estimate.ErrorMessage ?? string.Empty;
                if (estimate.EstimatedBytes is { } bytes)
                {
                    totalBytes += bytes;
                }
                else
                {
                    failureCount++;
                }
            }
            stopwatch.Stop();
            RefreshVirtualList();
            var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
            // Shows the total in MB with one decimal and the elapsed time in seconds with one
            // decimal.
            _detailLabel.Text = failureCount == 0
                ? $"推定合計 {totalBytes / 1024d / 1024d:N1} MB / {elapsedSeconds:0.0}秒"
                : $"推定合計 {totalBytes / 1024d / 1024d:N1} MB、推定失敗 {failureCount}件 / {elapsedSeconds:0.0}秒";
        }
        catch (OperationCanceledException)
        {
            // Only the current owner clears the estimating flags; a stale run leaves them to the
            // run that replaced it.
            if (ReferenceEquals(_estimateCancellation, cancellation))
            {
                foreach (var file in _files)
                {
                    file.IsEstimating = false;
                }
                RefreshVirtualList();
            }
        }
        finally
        {
            if (ReferenceEquals(_estimateCancellation, cancellation))
            {
                _estimateCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps the format combo index. Any index other than 1 to 3, including -1, means keep original.
    /// </summary>
    private ImageOutputFormat SelectedOutputFormat => _formatInput.SelectedIndex switch
    {
        1 => ImageOutputFormat.Jpeg,
        2 => ImageOutputFormat.Png,
        3 => ImageOutputFormat.WebP,
        _ => ImageOutputFormat.KeepOriginal
    };

    /// <summary>
    /// Quality preview applies only to lossy output. JPEG or WebP output always qualifies, and PNG
    /// output never does. Keep original qualifies when the source is .jpg, .jpeg or .webp, so a
    /// .png kept as PNG returns false.
    /// </summary>
    private bool IsQualityPreviewAvailable(int fileIndex)
    {
        if (fileIndex < 0 || fileIndex >= _files.Count || _files[fileIndex].Kind != ProcessingFileKind.Image)
        {
            return false;
        }
        if (SelectedOutputFormat is ImageOutputFormat.Jpeg or ImageOutputFormat.WebP)
        {
            return true;
        }
        if (SelectedOutputFormat != ImageOutputFormat.KeepOriginal)
        {
            return false;
        }
        var extension = Path.GetExtension(_files[fileIndex].FullPath);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combines the three checkboxes into flags; with none ticked the result is None.
    /// </summary>
    private ImageMetadataRemoval SelectedMetadataRemoval =>
        (_removeCameraInput.Checked ? ImageMetadataRemoval.Camera : ImageMetadataRemoval.None) |
        (_removeCaptureInput.Checked ? ImageMetadataRemoval.Capture : ImageMetadataRemoval.None) |
        (_removeGpsInput.Checked ? ImageMetadataRemoval.Gps : ImageMetadataRemoval.None);

    /// <summary>
    /// Capacity options depend on the mode. Mode 1 is a per-file target in bytes, so 500 KB becomes
    /// 512,000. Mode 2 is a percent of source size. Modes 0 and 3 give null, and mode 3 is applied
    /// afterwards by BatchCapacityAllocator.
    /// </summary>
    private ImageCapacityOptions? BuildCapacityOptions() =>
        _capacityModeInput.SelectedIndex switch
        {
            1 => new ImageCapacityOptions(
                ImageCapacityMode.FileTarget,
                checked((long)_capacityValueInput.Value * 1024L),
                100,
                _qualityProtectionInput.Checked),
            2 => new ImageCapacityOptions(
                ImageCapacityMode.SourceRatio,
                0,
                _capacityValueInput.Value,
                _qualityProtectionInput.Checked),
            _ => null
        };

    /// <summary>
    /// Resize options depend on the mode. The width box carries long-edge pixels in mode 1 and a
    /// percent in mode 3. The fit mode is read only for width by height; the other modes use
    /// FitInside. Mode 0 gives null, meaning no resize.
    /// </summary>
    private ImageResizeOptions? BuildResizeOptions() =>
        _resizeModeInput.SelectedIndex switch
        {
            1 => new ImageResizeOptions(
                ImageResizeMode.LongEdge,
                (int)_resizeWidthInput.Value,
                0,
                0,
                100,
                ImageFitMode.FitInside,
                _allowUpscaleInput.Checked,
                SelectedResamplingStyle),
            2 => new ImageResizeOptions(
                ImageResizeMode.FitBox,
                0,
                (int)_resizeWidthInput.Value,
                (int)_resizeHeightInput.Value,
                100,
                SelectedFitMode,
                _allowUpscaleInput.Checked,
                SelectedResamplingStyle),
            3 => new ImageResizeOptions(
                ImageResizeMode.Percentage,
                0,
                0,
                0,
                _resizeWidthInput.Value,
                ImageFitMode.FitInside,
                _allowUpscaleInput.Checked,
                SelectedResamplingStyle),
            _ => null
        };

    private ImageFitMode SelectedFitMode => _fitModeInput.SelectedIndex switch
    {
        1 => ImageFitMode.CenterCrop,
        2 => ImageFitMode.Stretch,
        _ => ImageFitMode.FitInside
    };

    private ImageResamplingStyle SelectedResamplingStyle => _resamplingInput.SelectedIndex is 1
        ? ImageResamplingStyle.Pixel
        : ImageResamplingStyle.Smooth;

    /// <summary>
    /// Shows the height box, separator and fit list only in width-by-height mode. UpdateControls
    /// then applies the run-state and card rules to the same controls.
    /// </summary>
    private void UpdateResizeControls()
    {
        var showSecondDimension = _resizeModeInput.SelectedIndex == 2;
        _resizeWidthInput.Enabled = _resizeModeInput.SelectedIndex > 0;
        _resizeHeightInput.Visible = showSecondDimension;
        _resizeSeparatorLabel.Visible = showSecondDimension;
        _fitModeInput.Visible = showSecondDimension;
        UpdateControls();
    }

    /// <summary>
    /// Shows the value, unit and protection controls only for capacity modes other than fixed
    /// quality. It also sets the unit: % for the ratio, KB per file for a per-file target, and KB
    /// in total for the batch target.
    /// </summary>
    private void UpdateCapacityControls()
    {
        var capacityEnabled = _capacityModeInput.SelectedIndex > 0;
        var percentageMode = _capacityModeInput.SelectedIndex == 2;
        _capacityValueInput.Visible = capacityEnabled;
        _capacityUnitLabel.Visible = capacityEnabled;
        _qualityProtectionInput.Visible = capacityEnabled;
        _capacityUnitLabel.Text = percentageMode
            ? "%"
            : _capacityModeInput.SelectedIndex == 3
                ? "KB/全体"
                : "KB/枚";
        // Percent mode caps the value at 100, and a larger value becomes 50 before the cap is set.
        // The byte modes allow up to 10,000,000 KB.
        if (percentageMode && _capacityValueInput.Value > 100)
        {
            _capacityValueInput.Value = 50;
        }
        _capacityValueInput.Maximum = percentageMode ? 100 : 10000000;
        UpdateControls();
    }

    /// <summary>
    /// Fills the inputs for a usage preset: 1 is JPEG at quality 75 with a 1600-pixel long edge, 2
    /// is WebP at quality 82 with a 1920-pixel long edge, and 3 is JPEG at quality 92 without
    /// resizing. Index 0 changes nothing. The needed cards are ticked first. Each assignment fires
    /// its own handler, so estimates are scheduled without an explicit call.
    /// </summary>
    private void ApplySelectedPreset()
    {
        switch (_presetInput.SelectedIndex)
        {
            case 1:
                EnsureOperationsSelected(format: true, resize: true, metadata: false);
                _formatInput.SelectedIndex = 1;
                _qualityInput.Value = 75;
                _resizeModeInput.SelectedIndex = 1;
                _resizeWidthInput.Value = 1600;
                break;
            case 2:
                EnsureOperationsSelected(format: true, resize: true, metadata: false);
                _formatInput.SelectedIndex = 3;
                _qualityInput.Value = 82;
                _resizeModeInput.SelectedIndex = 1;
                _resizeWidthInput.Value = 1920;
                break;
            case 3:
                EnsureOperationsSelected(format: true, resize: false, metadata: false);
                _formatInput.SelectedIndex = 1;
                _qualityInput.Value = 92;
                _resizeModeInput.SelectedIndex = 0;
                break;
        }
    }

    /// <summary>
    /// Reloads the saved preset names from the store while keeping the current or given name in the
    /// box. Read and parse failures are shown in the detail line instead of being thrown, which
    /// matters because the constructor calls this method.
    /// </summary>
    private void RefreshSavedPresetList(string? selectedName = null)
    {
        if (!_capabilities.SupportsPresetSaving)
        {
            return;
        }
        try
        {
            var currentName = selectedName ?? _savedPresetInput.Text;
            _savedPresetInput.Items.Clear();
            _savedPresetInput.Items.AddRange(_presetStore.Load().Select(item => item.Name).ToArray());
            _savedPresetInput.Text = currentName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _detailLabel.Text = $"プリセットを読み込めません: {exception.Message}";
        }
    }

    /// <summary>
    /// Saves the current settings under the trimmed name, asking first when an existing name
    /// matches ignoring case. The capacity value is stored as 0 in fixed-quality mode, and naming
    /// options are stored only when photo naming is active.
    /// </summary>
    private void SaveCurrentPreset()
    {
        var name = _savedPresetInput.Text.Trim();
        try
        {
            if (_presetStore.Load().Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                var answer = MessageBox.Show(this, $"プリセット「{name}」を上書きしますか？", "プリセットの保存", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
            }
            var capacityMode = _capacityModeInput.SelectedIndex switch
            {
                1 => PresetCapacityMode.FileTarget,
                2 => PresetCapacityMode.SourceRatio,
                3 => PresetCapacityMode.BatchTotal,
                _ => PresetCapacityMode.FixedQuality
            };
            _presetStore.Save(new SavedProcessingPreset(
                name,
                SelectedOutputFormat,
                _qualityInput.Value,
                BuildResizeOptions(),
                SelectedMetadataRemoval,
                capacityMode,
                _capacityModeInput.SelectedIndex == 0 ? 0 : _capacityValueInput.Value,
                _qualityProtectionInput.Checked,
                IsPhotoNamingActive,
                IsPhotoNamingActive ? BuildPhotoNamingOptions() : null));
            RefreshSavedPresetList(name);
            _statusLabel.Text = $"プリセット「{name}」を保存しました。";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            MessageBox.Show(this, exception.Message, "プリセットの保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Finds a preset by name, ignoring case. A missing name becomes an ArgumentException, so it
    /// shares the warning box with store errors.
    /// </summary>
    private void LoadSelectedPreset()
    {
        var name = _savedPresetInput.Text.Trim();
        try
        {
            var preset = _presetStore.Load().FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("呼び出すプリセットを選択してください。");
            ApplySavedPreset(preset);
            _statusLabel.Text = $"プリセット「{preset.Name}」を呼び出しました。";
            ScheduleEstimate();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            MessageBox.Show(this, exception.Message, "プリセットの呼出", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Writes a preset back into the inputs, ticking the cards first; the format card is always
    /// included. Enum values are cast straight to combo indices, which holds only while those
    /// numeric values follow the combo item orders. Quality is clamped to 1 to 100.
    /// </summary>
    private void ApplySavedPreset(SavedProcessingPreset preset)
    {
        EnsureOperationsSelected(
            format: true,
            resize: preset.Resize is not null,
            metadata: preset.MetadataRemoval != ImageMetadataRemoval.None);
        _formatInput.SelectedIndex = (int)preset.OutputFormat;
        _qualityInput.Value = Math.Clamp(preset.Quality, 1, 100);
        _resizeModeInput.SelectedIndex = preset.Resize is null ? 0 : (int)preset.Resize.Mode;
        if (preset.Resize is not null)
        {
            _resizeWidthInput.Value = preset.Resize.Mode switch
            {
                ImageResizeMode.LongEdge => preset.Resize.LongEdgePixels,
                ImageResizeMode.FitBox => preset.Resize.WidthPixels,
                ImageResizeMode.Percentage => preset.Resize.Percentage,
                _ => _resizeWidthInput.Value
            };
            if (preset.Resize.Mode == ImageResizeMode.FitBox)
            {
                _resizeHeightInput.Value = preset.Resize.HeightPixels;
            }
            _fitModeInput.SelectedIndex = (int)preset.Resize.FitMode;
            _allowUpscaleInput.Checked = preset.Resize.AllowUpscale;
            _resamplingInput.SelectedIndex = (int)preset.Resize.ResamplingStyle;
        }
        _removeCameraInput.Checked = preset.MetadataRemoval.HasFlag(ImageMetadataRemoval.Camera);
        _removeCaptureInput.Checked = preset.MetadataRemoval.HasFlag(ImageMetadataRemoval.Capture);
        _removeGpsInput.Checked = preset.MetadataRemoval.HasFlag(ImageMetadataRemoval.Gps);
        // The capacity mode is set before the value, so UpdateCapacityControls has already set the
        // maximum the clamp uses. For example, a stored 150 in ratio mode becomes 100.
        _capacityModeInput.SelectedIndex = preset.CapacityMode switch
        {
            PresetCapacityMode.FileTarget => 1,
            PresetCapacityMode.SourceRatio => 2,
            PresetCapacityMode.BatchTotal => 3,
            _ => 0
        };
        if (_capacityModeInput.SelectedIndex > 0)
        {
            _capacityValueInput.Value = Math.Clamp(preset.CapacityValue, _capacityValueInput.Minimum, _capacityValueInput.Maximum);
        }
        _qualityProtectionInput.Checked = preset.QualityProtection;
        _photoNamingInput.Checked = preset.PhotoNamingEnabled;
        if (preset.PhotoNaming is not null)
        {
            _customNamingPatternInput.Checked = true;
            _namingPatternInput.Text = preset.PhotoNaming.Pattern;
            _missingValueInput.Text = preset.PhotoNaming.MissingValue;
        }
    }

    /// <summary>
    /// Deletes after confirmation. The box is cleared and the list reloaded only when the store
    /// reports that something was removed.
    /// </summary>
    private void DeleteSelectedPreset()
    {
        var name = _savedPresetInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        var answer = MessageBox.Show(this, $"プリセット「{name}」を削除しますか？", "プリセットの削除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes)
        {
            return;
        }
        try
        {
            if (_presetStore.Delete(name))
            {
                _savedPresetInput.Text = string.Empty;
                RefreshSavedPresetList();
                _statusLabel.Text = $"プリセット「{name}」を削除しました。";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            MessageBox.Show(this, exception.Message, "プリセットの削除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Builds the success text with size, quality and flags. Sizes under 1,048,576 bytes show whole
    /// KB and larger ones MB, so 524,288 bytes gives 512 KB and 3,145,728 gives 3.0 MB. A 512 KB
    /// file at quality 80 that missed its target reads 成功 (512 KB, Q80, 容量未達).
    /// </summary>
    private static string FormatSuccessStatus(FileProcessingResult result)
    {
        if (result.OutputBytes is null)
        {
            return result.FileNameShortened ? "成功 (名前短縮)" : "成功";
        }
        var size = result.OutputBytes < 1_048_576
            ? $"{result.OutputBytes / 1024d:N0} KB"
            : $"{result.OutputBytes / 1024d / 1024d:N1} MB";
        var quality = result.EffectiveQuality is null ? string.Empty : $", Q{result.EffectiveQuality}";
        var protection = result.QualityProtectionApplied ? ", 品質保護" : string.Empty;
        var target = result.TargetCapacityMet ? string.Empty : ", 容量未達";
        var shortened = result.FileNameShortened ? ", 名前短縮" : string.Empty;
        return $"成功 ({size}{quality}{protection}{target}{shortened})";
    }

    /// <summary>
    /// Resets the output-name previews and statuses after a format or card change. With photo
    /// naming active the names come from the planner, so the estimate run recomputes them instead.
    /// </summary>
    private void RefreshOutputNamePreviews()
    {
        if (IsPhotoNamingActive)
        {
            ScheduleEstimate();
            return;
        }
        foreach (var file in _files)
        {
            file.OutputName = PreviewOutputName(file.Name, file.Kind);
            file.Status = "待機中";
            file.Error = string.Empty;
        }
        RefreshVirtualList();
    }

    /// <summary>
    /// Swaps the extension for the chosen output format on image rows when the format card is
    /// checked, for example IMG_01.png to IMG_01.jpg for JPEG. Rename-only rows and keep original
    /// leave the name unchanged.
    /// </summary>
    private string PreviewOutputName(string desiredFileName, ProcessingFileKind kind)
    {
        if (kind != ProcessingFileKind.Image || !IsFormatOperationSelected)
        {
            return desiredFileName;
        }
        return SelectedOutputFormat switch
        {
            ImageOutputFormat.Jpeg => Path.ChangeExtension(desiredFileName, ".jpg"),
            ImageOutputFormat.Png => Path.ChangeExtension(desiredFileName, ".png"),
            ImageOutputFormat.WebP => Path.ChangeExtension(desiredFileName, ".webp"),
            _ => desiredFileName
        };
    }

    /// <summary>
    /// Accepts only file drops and shows them as a copy.
    /// </summary>
    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Declared async void because it is an event handler. Plain files go through AddFiles, whose
    /// File.Exists filter skips folders. Each dropped folder is then scanned in turn by
    /// AddFolderAsync, but only in editions with recursive folder support.
    /// </summary>
    private async void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (_isProcessing || e.Data?.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        AddFiles(paths.Where(File.Exists));
        if (_capabilities.SupportsRecursiveFolders)
        {
            foreach (var directory in paths.Where(Directory.Exists))
            {
                await AddFolderAsync(directory);
            }
        }
    }

    /// <summary>
    /// Ends every long operation. It disposes the run's cancellation source and clears the
    /// processing flag and row index. It then either closes the form, if a close was requested
    /// during the run, or refreshes the controls and optionally reschedules the estimate.
    /// </summary>
    private void CompleteProcessingState(bool scheduleEstimate = false)
    {
        _cancellation?.Dispose();
        _cancellation = null;
        _isProcessing = false;
        _processingRowsByPath = null;
        if (_closeAfterProcessing)
        {
            // Processing-state updates occur on UI-thread continuations; defer the actual close by
            // one message-loop turn so WinForms exits its current completion path first.
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(new Action(Close));
            }
            return;
        }
        if (!IsDisposed)
        {
            UpdateControls();
            if (scheduleEstimate)
            {
                ScheduleEstimate();
            }
        }
    }

    /// <summary>
    /// Handles closing. When idle with queued jobs, it asks whether to discard them; when idle with
    /// no jobs, it closes. During a run, agreeing to cancel keeps the form open, sets
    /// _closeAfterProcessing and cancels the run, and CompleteProcessingState later calls Close
    /// again. That second call takes the first branch and lets the close go through once
    /// _isProcessing is false.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        CancelEstimation();
        if (_closeAfterProcessing)
        {
            e.Cancel = _isProcessing;
            return;
        }
        if (!_isProcessing)
        {
            if (_queuedJobs.Count > 0)
            {
                var answer = MessageBox.Show(
                    this,
                    $"待機中のジョブが{_queuedJobs.Count:N0}件あります。破棄して終了しますか？",
                    "Local Image Tool",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.No)
                {
                    e.Cancel = true;
                }
            }
            return;
        }

        var result = MessageBox.Show(
            this,
            "処理をキャンセルして終了しますか？\n検証済みの出力は残ります。",
            "Local Image Tool",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (result == DialogResult.No)
        {
            e.Cancel = true;
            return;
        }

        // The close is held back for now so the run can stop and clean up first.
        e.Cancel = true;
        _closeAfterProcessing = true;
        _statusLabel.Text = "処理をキャンセルして終了します。";
        _detailLabel.Text = "検証済みの出力を保持し、一時ファイルを片付けています。";
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Buttons that act on the selected row or on failed rows. UpdateFinishingControls enables
    /// them.
    /// </summary>
    private Control BuildResultActions()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 7, 0, 0),
            Margin = Padding.Empty
        };
        ConfigureActionButton(_retryFailedButton, "失敗だけ再処理");
        ConfigureActionButton(_openOutputButton, "出力を開く");
        ConfigureActionButton(_openFolderButton, "保存先を開く");
        ConfigureActionButton(_copyOriginalNameButton, "元の名前をコピー");
        ConfigureActionButton(_copyOutputNameButton, "出力名をコピー");
        panel.Controls.AddRange([_retryFailedButton, _openOutputButton, _openFolderButton, _copyOriginalNameButton, _copyOutputNameButton]);
        return panel;
    }

    private static void ConfigureActionButton(Button button, string text)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Margin = new Padding(0, 0, 7, 0);
        button.Padding = new Padding(3, 1, 3, 1);
    }

    /// <summary>
    /// Places a row in a titled group box docked to the top of the settings column, so sections
    /// stack in the order they are added.
    /// </summary>
    private static GroupBox WrapSection(
        string title,
        Control content,
        bool visible = true)
    {
        var section = new GroupBox
        {
            Text = title,
            Dock = DockStyle.Top,
            AutoSize = true,
            Visible = visible,
            Padding = new Padding(10, 8, 10, 8),
            Margin = new Padding(0, 0, 0, 8)
        };
        content.Dock = DockStyle.Top;
        content.Margin = Padding.Empty;
        section.Controls.Add(content);
        return section;
    }

    /// <summary>
    /// Double-clicking a row opens its output, like the button.
    /// </summary>
    private void WireFinishingEvents()
    {
        _retryFailedButton.Click += async (_, _) => await RetryFailedFilesAsync();
        _openOutputButton.Click += (_, _) => OpenSelectedOutput();
        _openFolderButton.Click += (_, _) => OpenSelectedFolder();
        _copyOriginalNameButton.Click += (_, _) => CopySelectedName(outputName: false);
        _copyOutputNameButton.Click += (_, _) => CopySelectedName(outputName: true);
        _fileList.DoubleClick += (_, _) => OpenSelectedOutput();
    }

    /// <summary>
    /// Retry needs any failed row that kept its request. Open needs the selected row's output file
    /// to exist on disk. The other buttons need exactly one selected row. All of them are off
    /// during a run.
    /// </summary>
    private void UpdateFinishingControls()
    {
        var row = GetSelectedRow();
        var hasOutput = row?.OutputPath is { Length: > 0 } output && File.Exists(output);
        _retryFailedButton.Enabled = !_isProcessing && _files.Any(file =>
            file.LastResult?.Status == ProcessingStatus.Failed && file.LastRequest is not null);
        _openOutputButton.Enabled = !_isProcessing && hasOutput;
        _openFolderButton.Enabled = !_isProcessing && row is not null;
        _copyOriginalNameButton.Enabled = !_isProcessing && row is not null;
        _copyOutputNameButton.Enabled = !_isProcessing && row is not null && !string.IsNullOrWhiteSpace(row.OutputName);
    }

    private SelectedFileRow? GetSelectedRow()
    {
        if (_fileList.SelectedIndices.Count != 1)
        {
            return null;
        }
        var index = _fileList.SelectedIndices[0];
        return index >= 0 && index < _files.Count ? _files[index] : null;
    }

    /// <summary>
    /// Reprocesses only the failed rows, using each row's last request. It mirrors
    /// StartProcessingAsync: the same pipeline layers and concurrency rule, the shared processing
    /// state, and CompleteProcessingState at the end. It has no confirmation, no queue and no CSV
    /// report.
    /// </summary>
    private async Task RetryFailedFilesAsync()
    {
        if (_isProcessing)
        {
            return;
        }
        var failedRows = _files
            .Where(file => file.LastResult?.Status == ProcessingStatus.Failed && file.LastRequest is not null)
            .ToArray();
        if (failedRows.Length == 0)
        {
            return;
        }
        CancelEstimation();
        _isProcessing = true;
        _cancellation = new CancellationTokenSource();
        foreach (var row in failedRows)
        {
            row.Status = "再処理待ち";
            row.Error = string.Empty;
        }
        // All rows are indexed, not just the failed ones, since results are matched by source
        // path.
        _processingRowsByPath = _files.ToDictionary(row => row.FullPath, StringComparer.OrdinalIgnoreCase);
        RefreshVirtualList();
        UpdateControls();
        try
        {
            var performance = ProPerformancePolicy.ResolveCurrent();
            ConfigureSourceByteCache(performance);
            var maxConcurrency = _capabilities.SupportsPerformanceOptimization ? performance.MaxConcurrency : 1;
            IFileProcessingPipeline retryPipeline = new LocalFileProcessingPipeline();
            if (performance.RamCacheEnabled)
            {
                retryPipeline = new SharedSourceCachePipeline(retryPipeline, _sourceByteCache);
            }
            var pipeline = new QuotaEnforcedPipeline(
                retryPipeline,
                new DailyQuotaService(_edition),
                new DpapiDailyUsageStore());
            var batchProcessor = new BatchProcessor(pipeline);
            // Each retry request is the row's last request rebuilt by a with expression, with
            // CachedSourceBytes cleared so the sources are read again.
            var requests = failedRows.Select(row => row.LastRequest! with { CachedSourceBytes = null }).ToArray();
            var coalescingProgress = new CoalescingProgress<ProcessingProgress>(values =>
            {
                foreach (var progress in values)
                {
                    ApplyResult(progress.Result, refresh: false);
                }
                var latest = values[^1];
                // Maximum is set inside the callback because the bar may still hold the range of
                // the previous run.
                _progressBar.Maximum = requests.Length;
                _progressBar.Value = Math.Min(latest.CompletedCount, requests.Length);
                _statusLabel.Text = $"再処理中: {Path.GetFileName(latest.CurrentSourcePath)}";
                _detailLabel.Text = $"{latest.CompletedCount} / {requests.Length}";
                RefreshVirtualList();
                UpdateFinishingControls();
            });
            var result = await batchProcessor.RunAsync(
                requests,
                coalescingProgress,
                _cancellation.Token,
                maxConcurrency,
                _capabilities.SupportsPerformanceOptimization);
            ApplyFinalResults(result.Files);
            _statusLabel.Text = result.WasCanceled
                ? $"再処理をキャンセルしました。成功済み {result.SucceededCount:N0}件は保存されています。"
                : $"再処理完了。成功 {result.SucceededCount:N0}件、失敗 {result.FailedCount:N0}件。";
            _detailLabel.Text = string.Empty;
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "再処理をキャンセルしました。";
            _detailLabel.Text = "検証済みの出力は残されています。";
        }
        catch (Exception exception)
        {
            _statusLabel.Text = "再処理を完了できませんでした。";
            _detailLabel.Text = exception.Message;
        }
        finally
        {
            CompleteProcessingState();
        }
    }

    /// <summary>
    /// Opens the output with its associated app. It does nothing if the file no longer exists.
    /// </summary>
    private void OpenSelectedOutput()
    {
        var path = GetSelectedRow()?.OutputPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }
        TryShellAction(() => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
    }

    /// <summary>
    /// Selects the output file in Explorer when it exists. Otherwise it opens the request's output
    /// folder, or the source's folder when no output folder was set, if that folder exists.
    /// </summary>
    private void OpenSelectedFolder()
    {
        var row = GetSelectedRow();
        if (row is null)
        {
            return;
        }
        var output = row.OutputPath;
        if (!string.IsNullOrWhiteSpace(output) && File.Exists(output))
        {
            TryShellAction(() => Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{output}\"",
                UseShellExecute = true
            }));
            return;
        }
        var directory = row.LastRequest?.OutputDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.GetDirectoryName(row.FullPath);
        }
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            TryShellAction(() => Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }));
        }
    }

    /// <summary>
    /// Copies the selected row's original or output name. Clipboard access throws ExternalException
    /// when another program holds the clipboard, and that error is shown in the detail line.
    /// </summary>
    private void CopySelectedName(bool outputName)
    {
        var row = GetSelectedRow();
        var text = outputName ? row?.OutputName : row?.Name;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        try
        {
            Clipboard.SetText(text);
            _statusLabel.Text = outputName ? "出力名をコピーしました。" : "元の名前をコピーしました。";
        }
        catch (ExternalException exception)
        {
            _detailLabel.Text = $"クリップボードへコピーできません: {exception.Message}";
        }
    }

    /// <summary>
    /// Runs a shell start and reports the listed failure types in the detail line instead of
    /// throwing.
    /// </summary>
    private void TryShellAction(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or FileNotFoundException)
        {
            _detailLabel.Text = $"開けません: {exception.Message}";
        }
    }

    /// <summary>
    /// Builds the confirmation text shown before a job runs or is queued: the count, one line per
    /// active operation, and the output location. Quality or capacity appears only for JPEG or WebP
    /// output. With no operation lines, for example when only the resize card is checked with mode
    /// none, the text says the files are copied in their original format.
    /// </summary>
    private string BuildCurrentJobSummary()
    {
        var output = string.IsNullOrWhiteSpace(_outputFolderText.Text)
            ? "入力元の隣に保存"
            : _outputFolderText.Text;
        var operations = new List<string>();
        var formatEnabled = IsFormatOperationSelected;
        var resizeEnabled = IsResizeOperationSelected;
        var metadataEnabled = IsMetadataOperationSelected;
        if (formatEnabled)
        {
            operations.Add($"形式: {_formatInput.Text}");
            if (SelectedOutputFormat is ImageOutputFormat.Jpeg or ImageOutputFormat.WebP)
            {
                operations.Add(_capacityModeInput.SelectedIndex == 0
                    ? $"画質: {_qualityInput.Value}"
                    : $"容量: {_capacityModeInput.Text} {_capacityValueInput.Value}{_capacityUnitLabel.Text}");
            }
        }
        if (resizeEnabled)
        {
            var resize = BuildResizeOptions();
            if (resize is not null)
            {
                operations.Add($"サイズ変更: {_resizeModeInput.Text}");
            }
        }
        if (metadataEnabled && SelectedMetadataRemoval != ImageMetadataRemoval.None)
        {
            var categories = new List<string>();
            if (_removeCameraInput.Checked) categories.Add("カメラ情報");
            if (_removeCaptureInput.Checked) categories.Add("撮影データ");
            if (_removeGpsInput.Checked) categories.Add("GPS");
            operations.Add($"削除: {string.Join("、", categories)}");
        }
        if (IsPhotoNamingActive)
        {
            operations.Add("ファイル名: 撮影情報を使用");
        }
        if (operations.Count == 0)
        {
            operations.Add("元形式のまま安全にコピー");
        }

        return $"{_files.Count:N0}件を処理します。\n\n"
            + string.Join("\n", operations.Select(item => $"・{item}"))
            + $"\n・保存先: {output}\n\n開始しますか？";
    }

    /// <summary>
    /// True only when the user answers Yes.
    /// </summary>
    private bool ConfirmCurrentJobSettings()
        => MessageBox.Show(this, BuildCurrentJobSummary(), "処理内容の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            == DialogResult.Yes;

    /// <summary>
    /// Card states are the single source for which operations apply; requests, estimates, summaries
    /// and visibility all read these.
    /// </summary>
    private bool IsFormatOperationSelected => _formatOperationCard.Checked;
    private bool IsResizeOperationSelected => _resizeOperationCard.Checked;
    private bool IsMetadataOperationSelected => _metadataOperationCard.Checked;
    private bool HasSelectedOperation => IsFormatOperationSelected
        || IsResizeOperationSelected
        || IsMetadataOperationSelected;

    /// <summary>
    /// Builds the chooser: heading, an edition-specific hint, three toggle cards, and the continue
    /// button with its selection hint. In the Free edition with a loaded distribution profile it
    /// adds the purchase panel, and the problem-report panel always follows. When the purchase
    /// panel is present, the row count rises from 5 to 6 and the report link's tab index moves from
    /// 4 to 6.
    /// </summary>
    private Control BuildOperationChooser()
    {
        _operationChooserPanel.Dock = DockStyle.Top;
        _operationChooserPanel.AutoSize = true;
        _operationChooserPanel.Margin = new Padding(0, 18, 0, 0);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = _distributionProfile is null ? 5 : 6,
            Padding = new Padding(14),
            BackColor = Color.FromArgb(247, 249, 252)
        };
        panel.Controls.Add(new Label
        {
            Text = "今日はどの処理をしますか？",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 15f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 3)
        }, 0, 0);
        panel.Controls.Add(new Label
        {
            Text = _edition is ProductEdition.Free
                ? "Free版では1つ選択できます。カードを選ぶと、その作業に必要な設定だけを表示します。"
                : "複数選択できます。必要な作業だけを選んでください。",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 0, 0, 12)
        }, 0, 1);

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty
        };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334f));
        ConfigureOperationCard(
            _formatOperationCard,
            "形式・画質・ファイル名",
            "JPEG / PNG / WebPへの変換、画質・容量、撮影情報を使った名前変更");
        ConfigureOperationCard(
            _resizeOperationCard,
            "画像サイズを変更",
            "長辺、幅×高さ、パーセントでリサイズ。比較プレビューにも対応");
        ConfigureOperationCard(
            _metadataOperationCard,
            "メタデータを削除",
            "カメラ情報、撮影データ、GPS位置情報を選んで削除");
        cards.Controls.Add(_formatOperationCard, 0, 0);
        cards.Controls.Add(_resizeOperationCard, 1, 0);
        cards.Controls.Add(_metadataOperationCard, 2, 0);
        panel.Controls.Add(cards, 0, 2);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 14, 0, 0)
        };
        _operationContinueButton.Text = "選んだ処理の設定へ";
        _operationContinueButton.AutoSize = true;
        _operationContinueButton.Padding = new Padding(12, 5, 12, 5);
        _operationContinueButton.FlatStyle = FlatStyle.Flat;
        _operationContinueButton.FlatAppearance.BorderSize = 0;
        _operationContinueButton.BackColor = Color.FromArgb(0, 95, 184);
        _operationContinueButton.ForeColor = Color.White;
        _operationContinueButton.Enabled = false;
        _operationContinueButton.AccessibleName = "選んだ処理の設定へ進む";
        _operationContinueButton.Click += (_, _) => ShowWorkspaceFromSelection();
        footer.Controls.Add(_operationContinueButton);
        _operationHintLabel.AutoSize = true;
        _operationHintLabel.ForeColor = Color.DimGray;
        _operationHintLabel.Padding = new Padding(10, 9, 0, 0);
        _operationHintLabel.Text = "まずカードを選択してください。";
        footer.Controls.Add(_operationHintLabel);
        panel.Controls.Add(footer, 0, 3);

        // The report panel takes row 4, or row 5 after the purchase panel.
        var nextRow = 4;
        if (_distributionProfile is not null)
        {
            panel.Controls.Add(BuildPaidEditionPanel(_distributionProfile), 0, nextRow);
            nextRow++;
        }

        var reportPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0, 18, 0, 0),
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Color.FromArgb(238, 244, 249)
        };
        reportPanel.Controls.Add(new Label
        {
            Text = "不具合のご報告",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = Padding.Empty
        }, 0, 0);
        var reportLink = new LinkLabel
        {
            Text = "本ソフトは個人で開発・運営しています。不具合を見つけた場合は、発生状況やエラーメッセージを添えて support@imagetool.example までご報告ください。",
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Margin = new Padding(0, 5, 0, 0),
            LinkColor = Color.FromArgb(0, 95, 184),
            ActiveLinkColor = Color.FromArgb(0, 72, 140),
            AccessibleName = "不具合の報告先",
            AccessibleDescription = "不具合報告用メールアドレスを既定のメールアプリで開きます。",
            TabIndex = _distributionProfile is null ? 4 : 6
        };
        // Only the contact text inside the label is clickable, and its position is found by
        // searching the label text. Both strings must therefore stay identical, or the link area
        // moves.
        var addressStart = reportLink.Text.IndexOf("support@imagetool.example", StringComparison.Ordinal);
        reportLink.LinkArea = new LinkArea(addressStart, "support@imagetool.example".Length);
        reportLink.LinkClicked += (_, _) => OpenBugReportEmail();
        reportPanel.Controls.Add(reportLink, 0, 1);
        reportPanel.Controls.Add(new Label
        {
            Text = "確認・再現できた不具合は今後のアップデートで順次修正し、修正版は追加料金なしで提供します。皆さまからのご報告が品質改善につながります。",
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 4, 0, 0)
        }, 0, 2);
        panel.Controls.Add(reportPanel, 0, nextRow);

        // Handlers are attached after the cards are configured, so the initial state fires
        // nothing.
        _formatOperationCard.CheckedChanged += OperationCardCheckedChanged;
        _resizeOperationCard.CheckedChanged += OperationCardCheckedChanged;
        _metadataOperationCard.CheckedChanged += OperationCardCheckedChanged;
        _operationChooserPanel.Controls.Add(panel);
        return _operationChooserPanel;
    }

    /// <summary>
    /// Purchase panel for the Free edition. Each link opens the matching URI from the distribution
    /// profile.
    /// </summary>
    private Control BuildPaidEditionPanel(DistributionProfile profile)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 4,
            Margin = new Padding(0, 18, 0, 0),
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Color.FromArgb(248, 244, 233)
        };
        panel.Controls.Add(new Label
        {
            Text = "回数制限なしで使う",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = Padding.Empty
        }, 0, 0);
        panel.Controls.Add(new Label
        {
            Text = "Standard版は処理回数の制限がなく、複数の処理を組み合わせられます。Pro版はフォルダ処理、プリセット、CSVレポート、高速並列処理にも対応します。",
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Margin = new Padding(0, 5, 0, 0)
        }, 0, 1);

        var links = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 8, 0, 0)
        };
        var standardLink = new LinkLabel
        {
            Text = "Standard版の購入ページを開く",
            AutoSize = true,
            LinkColor = Color.FromArgb(0, 95, 184),
            ActiveLinkColor = Color.FromArgb(0, 72, 140),
            AccessibleName = "Standard版の購入ページ",
            AccessibleDescription = "BOOTHのStandard版購入ページを既定のブラウザーで開きます。",
            TabIndex = 4,
            Margin = new Padding(0, 0, 24, 0)
        };
        standardLink.LinkClicked += (_, _) => OpenPurchasePage(profile.StandardPurchaseUri, "Standard版");
        links.Controls.Add(standardLink);

        var proLink = new LinkLabel
        {
            Text = "Pro版の購入ページを開く",
            AutoSize = true,
            LinkColor = Color.FromArgb(0, 95, 184),
            ActiveLinkColor = Color.FromArgb(0, 72, 140),
            AccessibleName = "Pro版の購入ページ",
            AccessibleDescription = "BOOTHのPro版購入ページを既定のブラウザーで開きます。",
            TabIndex = 5,
            Margin = Padding.Empty
        };
        proLink.LinkClicked += (_, _) => OpenPurchasePage(profile.ProPurchaseUri, "Pro版");
        links.Controls.Add(proLink);
        panel.Controls.Add(links, 0, 2);
        panel.Controls.Add(new Label
        {
            Text = "購入先はBOOTHです。Free版は購入せず、そのまま利用できます。",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 5, 0, 0)
        }, 0, 3);
        return panel;
    }

    /// <summary>
    /// Opens the URI in the default browser through the shell. On failure it points the user to the
    /// bundled text files instead of showing the error.
    /// </summary>
    private void OpenPurchasePage(Uri purchaseUri, string editionName)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = purchaseUri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            MessageBox.Show(
                this,
                $"{editionName}の購入ページを開けませんでした。README.txtまたはPAID-EDITIONS.txtに記載されたURLをブラウザーへ貼り付けてください。",
                "有料版のご案内",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Opens a prepared mailto URI through the shell, so the default mail app starts with the
    /// subject filled in. If no handler exists, a message shows the contact text instead.
    /// </summary>
    private void OpenBugReportEmail()
    {
        const string BugReportMailto =
            "mailto:support@imagetool.example?subject=Local%20Image%20Tool%20%E4%B8%8D%E5%85%B7%E5%90%88%E5%A0%B1%E5%91%8A";
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = BugReportMailto,
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            MessageBox.Show(
                this,
                "メールアプリを開けませんでした。support@imagetool.example 宛てに直接ご報告ください。",
                "不具合のご報告",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// A checkbox drawn as a toggle button, so each card keeps its own checked state and
    /// CheckedChanged drives the selection.
    /// </summary>
    private void ConfigureOperationCard(CheckBox card, string title, string description)
    {
        card.Appearance = Appearance.Button;
        card.AutoCheck = true;
        card.Dock = DockStyle.Fill;
        card.AutoSize = false;
        card.Height = 118;
        card.Margin = new Padding(5);
        card.Padding = new Padding(14, 12, 14, 12);
        card.Text = $"{title}\n\n{description}";
        card.TextAlign = ContentAlignment.MiddleLeft;
        card.FlatStyle = FlatStyle.Flat;
        card.FlatAppearance.BorderSize = 2;
        card.FlatAppearance.BorderColor = Color.FromArgb(193, 204, 218);
        card.BackColor = Color.White;
        card.Cursor = Cursors.Hand;
        card.AccessibleName = title;
        card.AccessibleDescription = description;
        card.AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>
    /// Shows the chosen operations and a button back to the chooser.
    /// </summary>
    private Control BuildWorkspaceHeader()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(10, 8, 10, 8),
            BackColor = Color.FromArgb(239, 246, 253)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _workflowSummaryLabel.AutoSize = true;
        _workflowSummaryLabel.Font = new Font(Font, FontStyle.Bold);
        _workflowSummaryLabel.Padding = new Padding(0, 6, 0, 0);
        panel.Controls.Add(_workflowSummaryLabel, 0, 0);
        _changeOperationsButton.Text = "処理を選び直す";
        _changeOperationsButton.AutoSize = true;
        _changeOperationsButton.AccessibleName = "処理を選び直す";
        _changeOperationsButton.Click += (_, _) => ShowOperationChooser();
        panel.Controls.Add(_changeOperationsButton, 1, 0);
        return panel;
    }

    /// <summary>
    /// Handles any card toggle. In the Free edition, checking one card unchecks the others under
    /// _suppressOperationEvents so those changes do not re-enter this handler, which leaves at most
    /// one card checked. Then the styles, continue button and hint are refreshed. While the
    /// workspace is shown, the controls, names and estimate also follow the new selection.
    /// </summary>
    private void OperationCardCheckedChanged(object? sender, EventArgs e)
    {
        if (_suppressOperationEvents)
        {
            return;
        }
        if (_edition is ProductEdition.Free && sender is CheckBox changed && changed.Checked)
        {
            _suppressOperationEvents = true;
            try
            {
                foreach (var candidate in new[] { _formatOperationCard, _resizeOperationCard, _metadataOperationCard })
                {
                    if (!ReferenceEquals(candidate, changed))
                    {
                        candidate.Checked = false;
                    }
                }
            }
            finally
            {
                _suppressOperationEvents = false;
            }
        }
        UpdateOperationCardStyles();
        _operationContinueButton.Enabled = HasSelectedOperation;
        _operationHintLabel.Text = HasSelectedOperation
            ? BuildOperationSummary("選択中: ")
            : "まずカードを選択してください。";
        if (_workspaceVisible)
        {
            UpdateControls();
            RefreshOutputNamePreviews();
            ScheduleEstimate();
        }
    }

    /// <summary>
    /// Highlights checked cards with a blue background, border and text; unchecked cards return to
    /// white.
    /// </summary>
    private void UpdateOperationCardStyles()
    {
        foreach (var card in new[] { _formatOperationCard, _resizeOperationCard, _metadataOperationCard })
        {
            card.BackColor = card.Checked ? Color.FromArgb(225, 239, 253) : Color.White;
            card.FlatAppearance.BorderColor = card.Checked
                ? Color.FromArgb(0, 95, 184)
                : Color.FromArgb(193, 204, 218);
            card.ForeColor = card.Checked ? Color.FromArgb(0, 72, 140) : SystemColors.ControlText;
        }
    }

    /// <summary>
    /// Leaves the chooser for the workspace, or shows a red hint and stays when no card is checked.
    /// Defaults are applied first so each chosen operation has an effect. Enter is then rebound to
    /// Start, and an estimate is scheduled if rows exist.
    /// </summary>
    private void ShowWorkspaceFromSelection()
    {
        if (!HasSelectedOperation)
        {
            _operationHintLabel.Text = "処理を1つ以上選択してください。";
            _operationHintLabel.ForeColor = Color.Firebrick;
            return;
        }
        ApplyHelpfulDefaultsForSelectedOperations();
        _operationHintLabel.ForeColor = Color.DimGray;
        _workspaceVisible = true;
        _operationChooserPanel.Visible = false;
        _workspacePanel.Visible = true;
        _workflowSummaryLabel.Text = BuildOperationSummary("今回の処理: ");
        AcceptButton = _startButton;
        UpdateControls();
        if (_files.Count == 0)
        {
            _statusLabel.Text = "次に、処理するファイルを追加してください。";
            _detailLabel.Text = string.Empty;
        }
        else
        {
            ScheduleEstimate();
        }
    }

    /// <summary>
    /// Returns to the chooser unless a run is active, stopping estimates and rebinding Enter to the
    /// continue button. Rows and settings are kept.
    /// </summary>
    private void ShowOperationChooser()
    {
        if (_isProcessing)
        {
            return;
        }
        CancelEstimation();
        _workspaceVisible = false;
        _workspacePanel.Visible = false;
        _operationChooserPanel.Visible = true;
        AcceptButton = _operationContinueButton;
        _ = _operationContinueButton.Focus();
    }

    /// <summary>
    /// Fills in settings that would otherwise leave a chosen card doing nothing: keep original
    /// becomes JPEG, no resize becomes a 1920-pixel long edge, and no metadata boxes becomes all
    /// three.
    /// </summary>
    private void ApplyHelpfulDefaultsForSelectedOperations()
    {
        if (IsFormatOperationSelected && _formatInput.SelectedIndex == 0)
        {
            _formatInput.SelectedIndex = 1;
        }
        if (IsResizeOperationSelected && _resizeModeInput.SelectedIndex == 0)
        {
            _resizeModeInput.SelectedIndex = 1;
            _resizeWidthInput.Value = 1920;
        }
        if (IsMetadataOperationSelected && SelectedMetadataRemoval == ImageMetadataRemoval.None)
        {
            _removeCameraInput.Checked = true;
            _removeCaptureInput.Checked = true;
            _removeGpsInput.Checked = true;
        }
    }

    /// <summary>
    /// Ticks the cards a preset needs and never unticks others. The Free edition is left alone so
    /// its single-card rule holds. Events are suppressed, so the caller's input changes drive the
    /// estimates, and the styles and section visibility are refreshed here.
    /// </summary>
    private void EnsureOperationsSelected(bool format, bool resize, bool metadata)
    {
        if (_edition is ProductEdition.Free)
        {
            return;
        }
        _suppressOperationEvents = true;
        try
        {
            if (format) _formatOperationCard.Checked = true;
            if (resize) _resizeOperationCard.Checked = true;
            if (metadata) _metadataOperationCard.Checked = true;
        }
        finally
        {
            _suppressOperationEvents = false;
        }
        UpdateOperationCardStyles();
        UpdateWorkflowVisibility();
    }

    /// <summary>
    /// Joins the checked card names with a full-width plus; format and resize with the workspace
    /// prefix give 今回の処理: 形式・画質・ファイル名 ＋ サイズ変更.
    /// </summary>
    private string BuildOperationSummary(string prefix)
    {
        var names = new List<string>();
        if (IsFormatOperationSelected) names.Add("形式・画質・ファイル名");
        if (IsResizeOperationSelected) names.Add("サイズ変更");
        if (IsMetadataOperationSelected) names.Add("メタデータ削除");
        return prefix + string.Join(" ＋ ", names);
    }

    /// <summary>
    /// Shows the settings sections for the checked cards. Resize and metadata follow their cards,
    /// naming needs the format card and the capability, capacity follows the format card, the job
    /// queue follows the capability, and the output section always shows. Returns early while
    /// InitializeLayout is still creating the sections.
    /// </summary>
    private void UpdateWorkflowVisibility()
    {
        if (_resizeSection is null || _metadataSection is null || _namingSection is null
            || _capacitySection is null || _jobQueueSection is null || _settingsSection is null)
        {
            return;
        }
        _resizeSection.Visible = IsResizeOperationSelected;
        _metadataSection.Visible = IsMetadataOperationSelected;
        _namingSection.Visible = IsFormatOperationSelected && _capabilities.SupportsPhotoNaming;
        _capacitySection.Visible = IsFormatOperationSelected;
        _jobQueueSection.Visible = _capabilities.SupportsMultipleJobQueue;
        _settingsSection.Visible = true;
        if (_formatSettingsPanel is not null)
        {
            _formatSettingsPanel.Visible = IsFormatOperationSelected;
        }
        _workflowSummaryLabel.Text = BuildOperationSummary("今回の処理: ");
    }

    /// <summary>
    /// Test hook that opens the workspace with only the format card checked.
    /// </summary>
    internal void OpenWorkspaceForUiSelfTest()
    {
        SelectOperationsForUiSelfTest(format: true, resize: false, metadata: false);
    }

    /// <summary>
    /// Test hook that sets all three cards directly, bypassing the Free single-card rule, then
    /// opens the workspace as the continue button would.
    /// </summary>
    internal void SelectOperationsForUiSelfTest(bool format, bool resize, bool metadata)
    {
        _suppressOperationEvents = true;
        try
        {
            _formatOperationCard.Checked = format;
            _resizeOperationCard.Checked = resize;
            _metadataOperationCard.Checked = metadata;
        }
        finally
        {
            _suppressOperationEvents = false;
        }
        UpdateOperationCardStyles();
        ShowWorkspaceFromSelection();
    }
}
