/*
 * Drives the main form in-process through its opening chooser screen and then its workspace
 * screen, snapshotting every visible control after each step. Each pass checks required texts,
 * prohibited texts, accessible names, Enter and Esc bindings, and a few size and overlap limits,
 * and records findings in separate lists. Success needs every list empty plus minimum form size,
 * control count and screenshot pixel checks. The form is rendered to a PNG beside the report and
 * hashed, and all collected values go into an indented JSON report written through a temporary
 * file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LocalImageTool.Core.Licensing;

namespace LocalImageTool.WinForms;

internal static class UiSelfTest
{
    /// <summary>
    /// Matched case-insensitively against the chooser screen's text only, not the workspace. Any
    /// control text containing one of these entries is recorded and fails the run.
    /// </summary>
    private static readonly string[] ProhibitedInitialText =
    [
        "HEIC",
        "HEIF",
        "ライセンスリスク",
        "特許",
        "初回販売版",
        "開発用",
        "QA-",
        "指示",
        "インストールコード",
        "license.json",
        "ライセンスを読み込",
    ];

    /// <summary>
    /// Each entry must be an ordinal substring of at least one visible control's text on the
    /// chooser. Run appends the edition name and, for Free builds, the purchase texts.
    /// </summary>
    private static readonly string[] ChooserRequiredText =
    [
        "Local Image Tool",
        "今日はどの処理をしますか？",
        "形式・画質・ファイル名",
        "画像サイズを変更",
        "メタデータを削除",
        "選んだ処理の設定へ",
        "不具合のご報告",
        "support@imagetool.example",
        "皆さまからのご報告が品質改善につながります",
    ];

    /// <summary>
    /// Checked after switching to the workspace, together with one entry appended in Run. Misses go
    /// into the same missing-text list as chooser misses.
    /// </summary>
    private static readonly string[] WorkspaceCommonRequiredText =
    [
        "ファイルを追加",
        "処理を開始",
        "失敗だけ再処理",
        "出力形式・保存先・実行",
    ];

    /// <summary>
    /// Exceptions inside the try are caught and stored as the failure text, so a report is still
    /// written when the UI throws. Returns true only when every check passed.
    /// </summary>
    public static bool Run(string reportPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reportPath);
        var fullReportPath = Path.GetFullPath(reportPath);
        // A path with no parent directory, such as a root, makes GetDirectoryName return null and
        // is rejected here, before any UI is created.
        Directory.CreateDirectory(Path.GetDirectoryName(fullReportPath)
            ?? throw new ArgumentException("診断レポートの保存先が不正です。", nameof(reportPath)));
        // The screenshot shares the report's directory and base name; for example, diag/ui.json
        // gives diag/ui.png.
        var screenshotPath = Path.ChangeExtension(fullReportPath, ".png");
        var success = false;
        string? failure = null;
        // Gathers snapshots from every enumeration pass, so a control visible in several passes
        // counts once per pass toward the 35-snapshot threshold.
        var allControls = new List<ControlSnapshot>();
        var missingChooserText = new List<string>();
        var prohibitedVisibleText = new List<string>();
        var invisibleControls = new List<string>();
        var regressions = new List<string>();
        var distinctPixels = 0L;
        string? screenshotSha256 = null;
        var screenshotSize = Size.Empty;
        var formSize = Size.Empty;
        var clientSize = Size.Empty;
        var edition = BuildEdition.Current;
        // Free版は購入ボタンを表示するため、自己診断でも必ず実際の販売設定を読み込む。
        var distributionProfile = edition == ProductEdition.Free
            ? DistributionProfile.LoadFromBaseDirectory()
            : null;

        try
        {
            ApplicationConfiguration.Initialize();
            // 起動直後の画面で購入ボタンと問い合わせ導線が表示されることを確認する。
            using (var form = new MainForm(edition))
            {
                form.Show();
                // Pump messages, force layout, repaint and pump again, so that the sizes and
                // positions read next reflect the laid-out, painted form.
                Application.DoEvents();
                form.PerformLayout();
                form.Refresh();
                Application.DoEvents();
                formSize = form.Size;
                clientSize = form.ClientSize;
                var chooserControls = EnumerateVisibleControls(form).ToList();
                allControls.AddRange(chooserControls);
                var chooserText = chooserControls
                    .Select(static item => item.Text)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();
                // The edition name, such as Free, must also appear in some chooser text.
                IEnumerable<string> requiredChooserText = ChooserRequiredText.Append(edition.ToString());
                if (distributionProfile is not null)
                {
                    requiredChooserText = requiredChooserText.Concat(
                    [
                        "回数制限なしで使う",
                        "Standard版の購入ページを開く",
                        "Pro版の購入ページを開く",
                        "購入先はBOOTHです",
                    ]);
                }
                // A required entry passes if any single control's text contains it, using an
                // ordinal, case-sensitive comparison.
                missingChooserText.AddRange(requiredChooserText.Where(required =>
                    !chooserText.Any(value => value.Contains(required, StringComparison.Ordinal))));
                // Each offending control text is recorded once, even if it contains several
                // prohibited entries.
                prohibitedVisibleText.AddRange(chooserText.Where(value =>
                    ProhibitedInitialText.Any(prohibited => value.Contains(prohibited, StringComparison.OrdinalIgnoreCase))));
                // A zero-height control counts as invisible whatever its text. Zero width counts
                // only when the control shows non-blank text. Entries are tagged with the phase
                // and control type.
                invisibleControls.AddRange(chooserControls
                    .Where(item => item.Height <= 0 || (item.Width <= 0 && !string.IsNullOrWhiteSpace(item.Text)))
                    .Select(static item => $"chooser:{item.Type}:{item.Text}"));
                var requiredChooserAccessibility = new List<string>
                {
                    "形式・画質・ファイル名を選択",
                    "画像サイズ変更を選択",
                    "メタデータ削除を選択",
                    "選んだ処理の設定へ進む",
                    "不具合の報告先"
                };
                if (distributionProfile is not null)
                {
                    requiredChooserAccessibility.Add("Standard版の購入ページ");
                    requiredChooserAccessibility.Add("Pro版の購入ページ");
                }
                // Accessible names must match exactly, unlike the substring test used for visible
                // text.
                regressions.AddRange(requiredChooserAccessibility.Where(required =>
                    !chooserControls.Any(control => string.Equals(control.AccessibleName, required, StringComparison.Ordinal))));
                // On the chooser, the form's Enter button must be a Control whose accessible name
                // is the advance-to-settings action. A non-Control AcceptButton or any other name
                // fails.
                if (form.AcceptButton is not Control acceptedChooserAction
                    || acceptedChooserAction.AccessibleName != "選んだ処理の設定へ進む")
                {
                    regressions.Add("起動直後のEnterキーが処理選択の次へ進む操作ではありません。");
                }

                // Switches to the workspace, then repeats the same settle sequence before taking a
                // fresh snapshot.
                form.OpenWorkspaceForUiSelfTest();
                Application.DoEvents();
                form.PerformLayout();
                form.Refresh();
                Application.DoEvents();
                var workspaceControls = EnumerateVisibleControls(form).ToList();
                allControls.AddRange(workspaceControls);
                var workspaceText = workspaceControls
                    .Select(static item => item.Text)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();
                IEnumerable<string> requiredWorkspaceText = WorkspaceCommonRequiredText.Concat(["容量とプリセット"]);
                missingChooserText.AddRange(requiredWorkspaceText.Where(required =>
                    !workspaceText.Any(value => value.Contains(required, StringComparison.Ordinal))));
                invisibleControls.AddRange(workspaceControls
                    .Where(item => item.Height <= 0 || (item.Width <= 0 && !string.IsNullOrWhiteSpace(item.Text)))
                    .Select(static item => $"workspace:{item.Type}:{item.Text}"));
                // キーボードとスクリーンリーダーの利用者が中核操作へ進めることを確認する。
                var requiredWorkspaceAccessibility = new List<string>
                {
                    "ファイルを追加",
                    "エディション",
                    "処理対象ファイル一覧",
                    "JPEGとWebPの画質",
                    "画質の比較プレビュー",
                    "出力形式",
                    "保存先を選択",
                    "処理を開始",
                    "処理をキャンセル"
                };
                regressions.AddRange(requiredWorkspaceAccessibility.Where(required =>
                    !workspaceControls.Any(control => string.Equals(control.AccessibleName, required, StringComparison.Ordinal))));
                // The slider must be at least 220 by 42. Both sides of the containment test are in
                // screen coordinates: snapshots come from RectangleToScreen, and the client area
                // is converted the same way.
                var qualitySlider = workspaceControls.FirstOrDefault(control =>
                    string.Equals(control.AccessibleName, "JPEGとWebPの画質", StringComparison.Ordinal));
                if (qualitySlider is null
                    || qualitySlider.Width < 220
                    || qualitySlider.Height < 42)
                {
                    regressions.Add("画質スライダーの表示領域が不足しています。");
                }
                else
                {
                    var formBounds = form.RectangleToScreen(form.ClientRectangle);
                    var sliderBounds = new Rectangle(
                        qualitySlider.X,
                        qualitySlider.Y,
                        qualitySlider.Width,
                        qualitySlider.Height);
                    // Contains needs the whole slider inside the client area, so one clipped pixel
                    // on any edge fails.
                    if (!formBounds.Contains(sliderBounds))
                    {
                        regressions.Add("画質スライダーが画面外にはみ出しています。");
                    }
                }

                var statusLabel = workspaceControls.FirstOrDefault(control =>
                    string.Equals(control.AccessibleName, "現在の状態", StringComparison.Ordinal));
                var progressBar = workspaceControls.FirstOrDefault(control =>
                    string.Equals(control.AccessibleName, "処理の進捗", StringComparison.Ordinal));
                if (statusLabel is null || progressBar is null)
                {
                    regressions.Add("状態表示または進捗ゲージが見つかりません。");
                }
                else
                {
                    var formBounds = form.RectangleToScreen(form.ClientRectangle);
                    var progressBounds = new Rectangle(
                        progressBar.X,
                        progressBar.Y,
                        progressBar.Width,
                        progressBar.Height);
                    if (progressBar.Height < 20 || !formBounds.Contains(progressBounds))
                    {
                        regressions.Add("進捗ゲージの表示領域が不足しています。");
                    }

                    // Needs at least 6 pixels between the bottom of the status label and the top
                    // of the bar. For example, a label at Y 500 with height 24 needs the bar at Y
                    // 530 or greater.
                    if (progressBar.Y < statusLabel.Y + statusLabel.Height + 6)
                    {
                        regressions.Add("状態メッセージと進捗ゲージが重なっています。");
                    }
                }

                // Free and paid builds exercise the operation selections differently. Each
                // selection is followed by layout and a new snapshot pass, which is added to
                // allControls.
                if (edition == ProductEdition.Free)
                {
                    form.SelectOperationsForUiSelfTest(false, true, false);
                    Application.DoEvents();
                    form.PerformLayout();
                    var sizeOptions = EnumerateVisibleControls(form).ToList();
                    allControls.AddRange(sizeOptions);
                    if (!sizeOptions.Any(control => control.Text.Contains("サイズ変更とプレビュー", StringComparison.Ordinal)))
                    {
                        missingChooserText.Add("Free:サイズ変更とプレビュー");
                    }
                    if (!sizeOptions.Any(static control => control.AccessibleName == "比較プレビュー"))
                    {
                        regressions.Add("Free:比較プレビュー");
                    }

                    form.SelectOperationsForUiSelfTest(false, false, true);
                    Application.DoEvents();
                    form.PerformLayout();
                    var metadataOptions = EnumerateVisibleControls(form).ToList();
                    allControls.AddRange(metadataOptions);
                    if (!metadataOptions.Any(control => control.Text.Contains("メタデータ削除", StringComparison.Ordinal)))
                    {
                        missingChooserText.Add("Free:メタデータ削除");
                    }
                }
                else
                {
                    // Paid builds set all three flags at once and expect both option texts and the
                    // comparison preview at the same time.
                    form.SelectOperationsForUiSelfTest(true, true, true);
                    Application.DoEvents();
                    form.PerformLayout();
                    var paidOptions = EnumerateVisibleControls(form).ToList();
                    allControls.AddRange(paidOptions);
                    foreach (var required in new[] { "サイズ変更とプレビュー", "メタデータ削除" })
                    {
                        if (!paidOptions.Any(control => control.Text.Contains(required, StringComparison.Ordinal)))
                        {
                            missingChooserText.Add($"{edition}:{required}");
                        }
                    }
                    if (!paidOptions.Any(static control => control.AccessibleName == "比較プレビュー"))
                    {
                        regressions.Add($"{edition}:比較プレビュー");
                    }

                    // Switches to the first flag alone before the key-binding checks and the
                    // screenshot. The Free path instead keeps its last selection.
                    form.SelectOperationsForUiSelfTest(true, false, false);
                    Application.DoEvents();
                    form.PerformLayout();
                }

                // On the workspace, Enter must trigger the start action, and some control must be
                // bound to Esc.
                if (form.AcceptButton is not Control acceptedAction || acceptedAction.AccessibleName != "処理を開始")
                {
                    regressions.Add("設定画面のEnterキーが処理開始ではありません。");
                }
                if (form.CancelButton is null)
                {
                    regressions.Add("Escキーのキャンセル操作がありません。");
                }

                // The bitmap is rendered at the form's Width and Height and saved before sampling,
                // so the PNG exists even if later checks fail.
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(screenshotPath, System.Drawing.Imaging.ImageFormat.Png);
                // The top-left pixel is taken as the background, and every second pixel in both
                // directions is sampled. A 1040 by 720 form gives 520 × 360 = 187,200 samples, and
                // more than 1,000 of them must differ.
                var background = bitmap.GetPixel(0, 0).ToArgb();
                for (var y = 0; y < bitmap.Height; y += 2)
                {
                    for (var x = 0; x < bitmap.Width; x += 2)
                    {
                        if (bitmap.GetPixel(x, y).ToArgb() != background)
                        {
                            distinctPixels++;
                        }
                    }
                }

                using var screenshot = File.OpenRead(screenshotPath);
                // Hashes the saved file as read back from disk and stores it as 64 lowercase hex
                // characters.
                screenshotSha256 = Convert.ToHexString(SHA256.HashData(screenshot)).ToLowerInvariant();
                // Every list must be empty, and the size, count and pixel thresholds must all
                // hold. The count compares against accumulated snapshots, not distinct controls.
                success = form.Visible
                    && formSize.Width >= 1040
                    && formSize.Height >= 720
                    && allControls.Count >= 35
                    && missingChooserText.Count == 0
                    && prohibitedVisibleText.Count == 0
                    && invisibleControls.Count == 0
                    && regressions.Count == 0
                    && distinctPixels > 1000L
                    && File.Exists(screenshotPath);
                if (!success)
                {
                    failure = "UIの初期表示検証に失敗しました。";
                }
                form.Close();
                Application.DoEvents();
            }
        }
        catch (Exception exception)
        {
            // Stores the exception with its stack trace. When the throw comes before success is
            // computed, success stays false.
            failure = exception.ToString();
        }

        // Property names of this anonymous object become the JSON keys exactly as written. When no
        // profile was loaded, which happens for non-Free builds, DistributionChannel falls back to
        // Direct.
        var result = new
        {
            SchemaVersion = 2,
            Probe = "Local Image Tool WinForms UI self-test",
            Success = success,
            Edition = edition.ToString(),
            LicensePublicKeySource = "BuildFixed",
            DistributionChannel = distributionProfile?.Channel ?? "Direct",
            DistributionProfileLoaded = distributionProfile is not null,
            LocalCodeTextVisible = prohibitedVisibleText.Any(static text =>
                text.Contains("license", StringComparison.OrdinalIgnoreCase)
                || text.Contains("インストールコード", StringComparison.Ordinal)),
            FormWidth = formSize.Width,
            FormHeight = formSize.Height,
            ClientWidth = clientSize.Width,
            ClientHeight = clientSize.Height,
            VisibleControlCount = allControls.Count,
            MissingChooserText = missingChooserText,
            ProhibitedVisibleText = prohibitedVisibleText,
            InvisibleControls = invisibleControls,
            AccessibilityOrLayoutRegressions = regressions,
            ScreenshotPath = screenshotPath,
            ScreenshotSha256 = screenshotSha256,
            DistinctPixelCount = distinctPixels,
            Controls = allControls,
            TestedAt = DateTimeOffset.UtcNow,
            Failure = failure
        };
        // This call sits outside the try, so any I/O error while writing the report propagates to
        // the caller instead of being recorded.
        WriteReportAtomically(fullReportPath, JsonSerializer.Serialize(result, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
        return success;
    }

    /// <summary>
    /// Walks depth-first, yielding each parent before its children. A hidden control is skipped
    /// together with its whole subtree, because recursion happens only after the visibility check.
    /// The root itself is never yielded.
    /// </summary>
    private static IEnumerable<ControlSnapshot> EnumerateVisibleControls(Control root)
    {
        foreach (Control control in root.Controls)
        {
            if (!control.Visible)
            {
                continue;
            }

            // The client rectangle is converted to screen coordinates, so every snapshot from one
            // pass can be compared against the others and against the form's screen bounds.
            var bounds = control.RectangleToScreen(control.ClientRectangle);
            yield return new ControlSnapshot(
                control.GetType().Name,
                control.Text,
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                control.Enabled,
                control.AccessibleName,
                control.AccessibleDescription,
                control.TabIndex);
            foreach (var child in EnumerateVisibleControls(control))
            {
                yield return child;
            }
        }
    }

    private static void WriteReportAtomically(string reportPath, string json)
    {
        // The temporary name sits beside the target, for example ui.json.<32 hex digits>.tmp, so
        // the final move stays within the same directory.
        var temporaryPath = reportPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Written as UTF-8 without a byte order mark, with a trailing newline, before
            // replacing any existing report.
            File.WriteAllText(temporaryPath, json + Environment.NewLine, new UTF8Encoding(false));
            File.Move(temporaryPath, reportPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. It remains only when
            // writing or moving failed, and is then removed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// One serialized entry per visible control per pass. Position and size are screen pixels of
    /// the control's client area.
    /// </summary>
    private sealed record ControlSnapshot(
        string Type,
        string Text,
        int X,
        int Y,
        int Width,
        int Height,
        bool Enabled,
        string AccessibleName,
        string AccessibleDescription,
        int TabIndex);
}
