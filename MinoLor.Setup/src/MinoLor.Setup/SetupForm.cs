/*
 * Runs a four-page install wizard (licence, install folder, progress, finish) and also provides
 * static message-box helpers for the rest of setup. All four pages sit on top of each other in one
 * host panel, and Go decides which page is visible and which buttons are enabled. OnNext moves
 * forward by page index; on the folder page, DoInstall validates the folder and runs
 * Installer.Install on a worker thread, sending progress and the "app still running" question back
 * to the UI thread through the captured synchronization context. _installing stops the window from
 * closing during that work, and _done/_exitCode carry the outcome to RunInstall after
 * Application.Run returns. EnsureUi runs first in every public static entry point.
 */
#nullable enable
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MinoLor.Setup;

/// <summary>설치 마법사 창. 설치 작업(<see cref="Installer.Install"/>)만 UI 스레드 밖에서 돌린다.</summary>
internal sealed class SetupForm : Form
{
    /// <summary>번들에 포함된 사용권 계약 리소스 이름.</summary>
    internal const string LicenseResource = "EULA.txt";

    private readonly SetupEnvironment _env;
    /// <summary>
    /// Passed unchanged to Installer.Install; the form never opens the stream itself.
    /// </summary>
    private readonly Func<Stream> _payload;

    /// <summary>
    /// Page indices 0–3 are hard-coded in Go, OnNext and DoInstall, so adding or reordering a page
    /// means updating all of them.
    /// </summary>
    private readonly TableLayoutPanel[] _pages = new TableLayoutPanel[4];
    /// <summary>
    /// Heading adds to this list while the pages are built, so UpdateHeadingFonts can restyle every
    /// heading later.
    /// </summary>
    private readonly List<Label> _headings = [];
    private readonly FlowLayoutPanel _buttons;
    private readonly Button _back, _next, _cancel;
    private readonly TextBox _license, _path;
    private readonly CheckBox _agree, _launch, _default;
    private readonly ProgressBar _bar;
    private readonly Label _status, _finishText;
    private int _page;
    /// <summary>
    /// _installing is true only while DoInstall awaits the worker; _done becomes true only after a
    /// successful install.
    /// </summary>
    private bool _installing, _done;
    /// <summary>
    /// Holds the code of the most recent failed install; RunInstall reads it only when _done is
    /// false.
    /// </summary>
    private int _exitCode;

    internal SetupForm(SetupEnvironment env, Func<Stream> payload)
    {
        _env = env;
        _payload = payload;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Malgun Gothic", 9F);
        Text = "MinoLor 설치";
        ClientSize = new Size(560, 420);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _back = WizardButton("< 이전");
        _next = WizardButton("다음 >");
        _cancel = WizardButton("취소");
        _buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
            Padding = new Padding(12, 10, 12, 12),
        };
        _buttons.Controls.AddRange([_cancel, _next, _back]); // RightToLeft라 취소-다음-이전 순서로 오른쪽부터 놓인다

        // 페이지들은 한 칸짜리 패널에 겹쳐 놓고 한 번에 하나만 보인다(다른 페이지 본문이 비치지 않게)
        Panel host = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3, // [페이지][구분선][버튼 줄]
            Margin = Padding.Empty,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _license = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            Text = LoadLicense(),
            BackColor = SystemColors.Window,
            MinimumSize = new Size(0, 120),
            Margin = new Padding(0, 0, 0, 6),
        };
        _agree = new CheckBox { Text = "사용권 계약에 동의합니다.", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        // Only the licence page responds here; on the other pages Go sets Next's enabled state on
        // its own.
        _agree.CheckedChanged += (_, _) =>
        {
            if (_page == 0)
            {
                _next.Enabled = _agree.Checked;
            }
        };
        _pages[0] = Page(host,
            (Heading("MinoLor 설치를 시작합니다."), false),
            (WrapLabel("계속하려면 아래 사용권 계약을 읽고 동의해 주십시오."), false),
            (_license, true),
            (_agree, false));

        _path = new TextBox { Text = env.InstallDir, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 6, 0) };
        Button browse = new()
        {
            Text = "찾아보기...",
            // 한글이 넘치지 않도록 폭을 콘텐츠에 맞춘다 — DPI는 AutoScaleMode.Dpi가 맡는다
            AutoSize = true,
            MinimumSize = new Size(88, 28),
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty,
            UseVisualStyleBackColor = true,
        };
        browse.Click += (_, _) =>
        {
            using FolderBrowserDialog d = new() { SelectedPath = _path.Text, Description = "설치할 폴더" };
            // 소유자를 넘겨 창이 부모 뒤로 숨지 않게 한다
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // A product subfolder is added to the chosen folder; for example, picking D:\Apps
                // gives D:\Apps\MinoLor.
                _path.Text = Path.Combine(d.SelectedPath, "MinoLor");
            }
        };
        TableLayoutPanel pathRow = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
        };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pathRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pathRow.Controls.Add(_path, 0, 0);
        pathRow.Controls.Add(browse, 1, 0);
        _pages[1] = Page(host,
            (Heading("설치 위치"), false),
            (WrapLabel("이 PC의 모든 사용자를 위해 설치합니다. 기본 위치는 Program Files (x86)\\Quasavex\\MinoLor입니다."), false),
            (pathRow, false),
            (Filler(), true));

        // Maximum 100 matches the 0–100 clamp applied to progress reports in DoInstall.
        _bar = new ProgressBar { Anchor = AnchorStyles.Left | AnchorStyles.Right, Height = 22, Maximum = 100, Margin = new Padding(0, 4, 0, 8) };
        _status = WrapLabel("");
        _pages[2] = Page(host,
            (Heading("설치하는 중입니다..."), false),
            (_bar, false),
            (_status, false),
            (Filler(), true));

        _launch = new CheckBox { Text = "MinoLor 실행", Checked = true, AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        _default = new CheckBox { Text = "기본 PDF 프로그램으로 설정", Checked = false, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        _finishText = WrapLabel("");
        _pages[3] = Page(host,
            (Heading("설치가 끝났습니다."), false),
            (_finishText, false),
            (_launch, false),
            (_default, false),
            (Filler(), true));

        body.Controls.Add(host, 0, 0);
        // 버튼과 페이지를 가르는 선
        body.Controls.Add(new Label
        {
            BorderStyle = BorderStyle.Fixed3D,
            AutoSize = false,
            Height = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        }, 0, 1);
        body.Controls.Add(_buttons, 0, 2);
        Controls.Add(body);

        // Go enables Back only on page 1, so in practice this always returns to the licence page.
        _back.Click += (_, _) => Go(_page - 1);
        // Awaiting OnNext keeps the UI thread pumping messages while the install runs on the
        // worker.
        _next.Click += async (_, _) => await OnNext();
        _cancel.Click += (_, _) => Close();
        // Covers every way the window can close: Cancel, the title-bar close button, and Close()
        // in Finish.
        FormClosing += (_, e) =>
        {
            if (_installing)
            {
                e.Cancel = true; // 설치 도중에는 창을 닫지 않는다
            }
        };
        // Sets the first page's visibility and button states, and gives the headings their bold
        // font, before layout resumes.
        Go(0);
        UpdateHeadingFonts();
        ResumeLayout(true);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Quiet { get; init; }

    /// <summary>
    /// When Quiet is set, the wizard appears without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => Quiet || base.ShowWithoutActivation;

    internal int PageCount => _pages.Length;

    internal System.Windows.Forms.Control ButtonRow => _buttons;

    internal void SetFinishText(string text)
    {
        _finishText.Text = text;
    }

    /// <summary>
    /// Looks up the resource by its exact manifest name; if it is missing this throws, and the
    /// constructor fails with it.
    /// </summary>
    internal static string LoadLicense()
    {
        using Stream stream = typeof(SetupForm).Assembly.GetManifestResourceStream(LicenseResource)
            ?? throw new InvalidOperationException("EULA.txt is not embedded");
        // Line endings become CRLF because a multiline TextBox only breaks lines on CRLF.
        return new StreamReader(stream).ReadToEnd().ReplaceLineEndings("\r\n");
    }

    private static Button WizardButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(88, 28),
            Margin = new Padding(6, 0, 0, 0),
            Padding = new Padding(6, 0, 6, 0),
            UseVisualStyleBackColor = true,
        };
    }

    private static Label WrapLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
    }

    private static System.Windows.Forms.Control Filler()
    {
        return new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
    }

    private Label Heading(string text)
    {
        Label label = WrapLabel(text);
        label.Margin = new Padding(0, 0, 0, 10);
        _headings.Add(label);
        return label;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        UpdateHeadingFonts();
    }

    private void UpdateHeadingFonts()
    {
        foreach (Label heading in _headings)
        {
            // Headings are 15% larger than the form font and bold; for example, a 9pt form font
            // gives 10.35pt headings.
            heading.Font = new Font(Font.FontFamily, Font.Size * 1.15f, FontStyle.Bold, Font.Unit);
        }
    }

    /// <summary>
    /// Each tuple becomes one row: Fill rows take a 100% share of the leftover height, the others
    /// size to their content. Pages start hidden and are added to the same host, so they overlap,
    /// and Go shows exactly one.
    /// </summary>
    private static TableLayoutPanel Page(Panel host, params (System.Windows.Forms.Control Control, bool Fill)[] rows)
    {
        TableLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = rows.Length,
            Padding = new Padding(16, 14, 16, 8),
            Margin = Padding.Empty,
            Visible = false,
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int i = 0; i < rows.Length; i++)
        {
            page.RowStyles.Add(rows[i].Fill ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            page.Controls.Add(rows[i].Control, 0, i);
        }
        host.Controls.Add(page);
        return page;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FitToContent();
        // FitToContent may have changed the size after the initial placement, so the window is
        // centred again.
        if (StartPosition == FormStartPosition.CenterScreen)
        {
            CenterToScreen();
        }
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        FitToContent(); /* 모니터를 옮기면 자동 크기를 다시 맞춘다 */
    }

    /// <summary>창 크기를 콘텐츠에 맞춘다 — 열 때(OnLoad)와 모니터를 옮길 때(OnDpiChanged) 호출한다.</summary>
    internal void FitToContent()
    {
        // 창이 작업 영역보다 크면 버튼이 화면 밖으로 나가므로 작업 영역 안으로 줄인다.
        Rectangle work = Screen.FromControl(this).WorkingArea;
        // Clearing MinimumSize first stops a limit from an earlier DPI from blocking the new
        // measurement.
        MinimumSize = Size.Empty; // 이전 최소 크기가 측정을 막지 않게 먼저 푼다
        // 버튼 줄 폭을 콘텐츠 폭의 하한으로 둔다
        int width = Math.Max(ClientSize.Width, _buttons.GetPreferredSize(Size.Empty).Width);
        // 높이: 가장 높은 페이지를 실제 폭으로 잰다
        int pages = 0;
        // Measuring every page, not just the visible one, keeps the window from resizing when the
        // user switches pages.
        foreach (TableLayoutPanel page in _pages)
        {
            pages = Math.Max(pages, page.GetPreferredSize(new Size(width, 0)).Height);
        }
        // 구분선 2px과 버튼 줄 높이를 더한다
        int content = pages + 2 + _buttons.GetPreferredSize(new Size(width, 0)).Height;
        // 콘텐츠가 현재 클라이언트 높이를 넘을 때만 창을 키운다
        Size clients = new(width, Math.Max(ClientSize.Height, content));
        // Example: with a 560×420 client area, a tallest page of 380 and a 50px button row,
        // content is 432, so the client becomes 560×432 and the border size is added to that.
        Size outer = SizeFromClientSize(clients);
        // The result is clipped to the screen's working area so the button row stays on screen.
        outer = new Size(Math.Min(outer.Width, work.Width), Math.Min(outer.Height, work.Height));
        Size = outer;
        // 버튼 줄과 콘텐츠를 품는 최소 크기를 두되 창 크기를 넘지 않게 한다
        Size needed = SizeFromClientSize(new Size(_buttons.GetPreferredSize(Size.Empty).Width, content));
        // The minimum is capped at the actual window size, so on a small screen the user can still
        // move and resize the window.
        MinimumSize = new Size(Math.Min(needed.Width, outer.Width), Math.Min(needed.Height, outer.Height));
        PerformLayout();
    }

    internal void Go(int page)
    {
        // Out-of-range requests are clamped: Go(-1) stays on page 0 and Go(5) lands on page 3.
        _page = Math.Clamp(page, 0, _pages.Length - 1);
        for (int i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visible = i == _page;
        }
        // Back is visible on pages 0–1 but enabled only on page 1; Cancel is disabled from page 2
        // on and hidden on page 3; Next is disabled while installing.
        _back.Enabled = _page == 1;
        _back.Visible = _page < 2;
        _cancel.Enabled = _page < 2;
        _cancel.Visible = _page < 3;
        _next.Text = _page switch { 0 => "다음 >", 1 => "설치", 2 => "설치 중...", _ => "마침" };
        _next.Enabled = _page switch { 0 => _agree.Checked, 2 => false, _ => true };
    }

    private async Task OnNext()
    {
        // Page 2 has no case because Go keeps Next disabled there.
        switch (_page)
        {
            case 0:
                if (_agree.Checked)
                {
                    Go(1);
                }
                break;
            case 1:
                await DoInstall();
                break;
            case 3:
                Finish();
                break;
        }
    }

    private async Task DoInstall()
    {
        // The trimmed text is stored before validation, so a rejected path still stays in
        // _env.InstallDir.
        _env.InstallDir = _path.Text.Trim();
        try
        {
            // An empty entry makes Path.GetFullPath throw, and that lands in the same warning box
            // as a rejected folder.
            Installer.ValidateInstallDir(Path.GetFullPath(_env.InstallDir));
        }
        catch (Exception e)
        {
            MessageBox.Show(this, SetupError.Describe(e), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Go(2);
        _installing = true;
        // The context is captured here on the UI thread; inside Task.Run, Current would not be the
        // UI context.
        SynchronizationContext? ui = SynchronizationContext.Current;
        try
        {
            // Progress uses Post, so the worker never waits for a repaint. The close question uses
            // Send, which blocks the worker until the user answers. With no context, progress is
            // dropped and the answer stays No.
            await Task.Run(() => Installer.Install(_env, _payload, (pct, msg) =>
                ui?.Post(_ =>
                {
                    _bar.Value = Math.Clamp(pct, 0, 100);
                    _status.Text = msg;
                }, null), () =>
                {
                    DialogResult answer = DialogResult.No;
                    ui?.Send(_ =>
                    {
                        answer = MessageBox.Show(this, "MinoLor가 아직 실행 중입니다. 저장하지 않은 작업이 있으면 사라질 수 있습니다.\r\n강제로 종료하고 계속할까요?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    }, null);
                    return answer == DialogResult.Yes;
                }));
            // Code after the await resumes on the UI thread, so controls can be accessed directly.
            _finishText.Text = "설치 위치: " + _env.InstallDir;
            _done = true;
            Go(3);
        }
        catch (Exception e)
        {
            // A SetupException contributes its own code; any other exception is recorded as
            // SetupExit.Failed.
            _exitCode = e is SetupException se ? (int)se.Code : (int)SetupExit.Failed;
            MessageBox.Show(this, "설치하지 못했습니다.\r\n" + SetupError.Describe(e), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Go(1); // 경로를 고쳐 다시 시도할 수 있게 설치 위치 쪽으로 돌아온다
        }
        finally
        {
            _installing = false;
        }
    }

    private void Finish()
    {
        // In a sandbox, both post-install actions are skipped.
        if (_default.Checked && !_env.IsSandbox)
        {
            using AppProcess? setDefault = AppProcess.StartUnelevated(_env.SetupCopyPath, _env.InstallDir, ["/set-default"]);
            if (setDefault == null)
            {
                Error("기본 앱 설정 화면을 열지 못했습니다. MinoLor의 옵션에서 다시 열 수 있습니다.");
            }
        }
        if (_launch.Checked && !_env.IsSandbox)
        {
            using AppProcess? started = AppProcess.StartUnelevated(_env.AppExePath, _env.InstallDir, []);
            if (started == null)
            {
                Info("MinoLor를 시작 메뉴에서 실행하세요.");
            }
        }
        Close();
    }

    /// <summary>
    /// One lock and flag shared across the process, so every caller runs
    /// ApplicationConfiguration.Initialize at most once.
    /// </summary>
    private static readonly Lock UiInitLock = new();
    private static bool _uiInitialized;

    /// <summary>첫 컨트롤을 만들기 전에 애플리케이션 설정을 한 번만 초기화한다.</summary>
    internal static void EnsureUi()
    {
        lock (UiInitLock)
        {
            if (_uiInitialized)
            {
                return;
            }
            // The flag is set before the call, so a failed initialization is never tried again.
            _uiInitialized = true;
            try
            {
                ApplicationConfiguration.Initialize();
            }
            catch (InvalidOperationException)
            {
                // 호스트가 이미 초기화한 경우는 그대로 둔다
            }
        }
    }

    /// <summary>설치 마법사를 띄우고 종료 코드를 돌려준다(0=성공, 설치 실패 시 그 코드, 그 밖에는 1).</summary>
    public static int RunInstall(SetupEnvironment env, Func<Stream> payload, Options o)
    {
        EnsureUi();
        using SetupForm form = new(env, payload);
        Application.Run(form);
        // Success returns Ok; otherwise the recorded failure code is returned if it is not Ok, and
        // Failed if it is. For example, cancelling on the licence page leaves _exitCode at 0 and
        // returns Failed.
        return form._done ? (int)SetupExit.Ok : form._exitCode is not (int)SetupExit.Ok and var r ? r : (int)SetupExit.Failed;
    }

    /// <summary>제거를 확인한다. <paramref name="offerPurge"/>가 참일 때만 설정 삭제 여부를 한 번 더 묻는다.</summary>
    public static (bool Proceed, bool PurgeConfiguration) ConfirmUninstall(string settingsDir, bool offerPurge)
    {
        EnsureUi();
        // These prompts have no owner window because no wizard form exists during uninstall.
        if (MessageBox.Show("MinoLor를 제거할까요?\r\nPDF 문서는 삭제되지 않습니다.", "MinoLor 제거",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return (false, false);
        }
        if (!offerPurge)
        {
            return (true, false);
        }
        // 아니오를 고르면 설정을 보존한 채 제거를 진행한다
        bool purge = MessageBox.Show("사용자 설정과 캐시도 삭제할까요?\r\n(" + settingsDir + ")", "MinoLor 제거",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        return (true, purge);
    }

    /// <summary>앱이 실행 중일 때 강제 종료 여부를 묻는다.</summary>
    public static bool AskForceClose()
    {
        EnsureUi();
        return MessageBox.Show("MinoLor가 실행 중입니다. 강제로 종료하고 계속할까요?",
            "MinoLor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    public static void Info(string text)
    {
        EnsureUi();
        MessageBox.Show(text, "MinoLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static void Error(string text)
    {
        EnsureUi();
        MessageBox.Show(text, "MinoLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
