/*
 * Shows a small modeless notice on its own background STA thread while an update installs, so the
 * caller's thread keeps working. Show builds the instance, and the constructor starts the thread,
 * which builds the form and runs its message loop. The constructor then waits up to five seconds
 * for the Shown event. Dispose posts Close to that thread, waits up to five seconds for it to end,
 * then frees the event.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MinoLor.Setup;

/// <summary>
/// 업데이트 설치가 진행 중임을 알리는 창. 별도 STA 스레드에서 띄운다.
/// </summary>
internal sealed class ProgressWindow : IDisposable
{
    internal const string Message = "MinoLor 업데이트 설치 중…";

    private readonly Thread _thread;
    private Form? _form;
    private readonly ManualResetEventSlim _shown = new();

    private ProgressWindow()
    {
        SetupForm.EnsureUi();
        _thread = new Thread(() =>
        {
            var f = Build(new Form());
            f.Shown += (_, _) => _shown.Set();
            _form = f;
            Application.Run(f);
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment, and the state has to be set before
        // Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _shown.Wait(TimeSpan.FromSeconds(5));
    }

    internal static Form Build(Form form)
    {
        form.SuspendLayout();
        // 대화 상자 기본값도 DPI에 맞춰지지 않아 텍스트가 잘렸다. 글꼴·크기 둘 다 제자리에서 정한다.
        form.AutoScaleDimensions = new SizeF(96f, 96f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Font = new Font("Malgun Gothic", 9f);
        form.Text = "MinoLor";
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.ControlBox = false;
        form.ShowInTaskbar = true;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.TopMost = false;
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.Padding = new Padding(24, 20, 24, 20);
        form.Controls.Add(new Label
        {
            Text = Message,
            AutoSize = true,
            MinimumSize = new Size(272, 40),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(24, 20), // 위치를 고정하지 않으면 여백이 다시 쌓여 양쪽에 곱해진다.
            Margin = Padding.Empty,
        });
        form.ResumeLayout(true);
        return form;
    }

    public static ProgressWindow Show() => new();

    public void Dispose()
    {
        // Close is posted through BeginInvoke because the form belongs to the UI thread; if the
        // thread has not yet assigned _form, nothing is posted.
        try { _form?.BeginInvoke(() => _form.Close()); }
        catch (InvalidOperationException) { } // 창이 이미 닫혔다.
        _thread.Join(TimeSpan.FromSeconds(5));
        _shown.Dispose();
    }
}
