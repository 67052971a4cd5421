/*
 * Hosts a chat-style view over one CodexAppServerSession. Session messages, busy changes and
 * failure notices are queued onto the window's dispatcher, and the session gets its confirmations
 * from a modal dialog built here. The quick actions organize a folder, create a blank table or
 * read a chosen document, and the two that change files ask first. Every control is enabled only
 * while none of five flags blocks it. On Closed, the handlers are detached and the session is
 * disposed, and the _closed flag turns callbacks already queued and later confirmations into
 * no-ops.
 */
using ZenbeTra.Services;
using ZenbeTra.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;

namespace ZenbeTra;

public partial class AiWorkspaceWindow : Window
{
    private readonly CodexAppServerSession _session;
    /// <summary>
    /// Set first in the Closed handler, so any dispatcher callback queued earlier does nothing.
    /// </summary>
    private bool _closed;
    private bool _sessionBusy;
    private bool _localTaskRunning;
    private bool _sendingRequest;
    /// <summary>
    /// Nothing clears this flag, so after a failure the controls stay disabled until the window is
    /// closed.
    /// </summary>
    private bool _connectionFailed;

    public int ProcessId => _session.ProcessId;

    public AiWorkspaceWindow(CodexAppServerSession session)
    {
        InitializeComponent();
        _session = session;
        session.Message += OnMessage;
        session.BusyChanged += OnBusyChanged;
        session.Failed += OnFailed;
        // The session uses this delegate for its confirmations; once the window is closed, it
        // returns false without showing a dialog.
        session.ConfirmFileChanges = ConfirmAsync;
        Closed += async (_, _) =>
        {
            _closed = true;
            session.Message -= OnMessage;
            session.BusyChanged -= OnBusyChanged;
            session.Failed -= OnFailed;
            await session.DisposeAsync();
        };
    }

    private void OnMessage(string message)
    {
        // BeginInvoke queues the update on the UI thread and returns at once, so the session never
        // waits on the window.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed) AddMessage("麻球AI", message);
        });
    }

    private void OnBusyChanged(bool busy)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            _sessionBusy = busy;
            UpdateActionState();
            Status.Text = busy ? "正在处理，请稍等…" : "可以继续选择快捷按钮，或告诉我其它需求";
        });
    }

    private void OnFailed()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            _connectionFailed = true;
            UpdateActionState();
            Status.Text = "连接已关闭，请关闭这个窗口，再点击“立即开始使用 AI”。";
        });
    }

    private void UpdateActionState()
    {
        // Any single busy, failed or closed flag disables everything; the null checks cover
        // controls not yet assigned, as when TextChanged fires while the XAML is loading.
        var enabled = !_closed && !_connectionFailed && !_sessionBusy && !_localTaskRunning && !_sendingRequest;
        if (Actions is not null) Actions.IsEnabled = enabled;
        if (TableChoices is not null) TableChoices.IsEnabled = enabled;
        if (SendRequest is not null) SendRequest.IsEnabled = enabled && !string.IsNullOrWhiteSpace(RequestInput?.Text);
    }

    private void RequestInput_TextChanged(object sender, TextChangedEventArgs e) => UpdateActionState();

    private async void SendRequest_Click(object sender, RoutedEventArgs e)
    {
        // The untrimmed text is kept so the box is cleared only if the user did not edit it during
        // the send; on failure the request stays in the box.
        var originalInput = RequestInput.Text;
        var request = originalInput.Trim();
        // Ignores clicks while the controls are blocked, or when only whitespace was entered.
        if (!SendRequest.IsEnabled || request.Length == 0) return;
        _sendingRequest = true;
        UpdateActionState();
        TableChoices.Visibility = Visibility.Collapsed;
        // Removes the placeholder only when it is the sole child and has exactly this text.
        if (Conversation.Children.Count == 1 && Conversation.Children[0] is TextBlock placeholder && placeholder.Text == "处理结果会显示在这里") Conversation.Children.Clear();
        AddMessage("你", request);
        Status.Text = "正在处理，请稍等…";
        try
        {
            // Replies arrive later through the Message event, not from this call.
            await _session.SendAsync(request);
            if (RequestInput.Text == originalInput) RequestInput.Clear();
        }
        catch
        {
            AddMessage("麻球AI", "这次没有发送成功，你的需求还在输入框里，请稍后再试。");
            Status.Text = "这次没有发送成功，请稍后再试";
        }
        finally
        {
            _sendingRequest = false;
            UpdateActionState();
        }
    }

    private async void Organize_Click(object sender, RoutedEventArgs e)
    {
        TableChoices.Visibility = Visibility.Collapsed;
        var choose = new OpenFolderDialog{Title="选择要整理的文件夹", Multiselect=false};
        // Cancelling the picker returns before any flag is set, so the state is untouched.
        if (choose.ShowDialog(this) != true) return;
        try
        {
            _localTaskRunning = true;
            UpdateActionState();
            Status.Text = "正在查看文件…";
            // Planning and moving run on the thread pool to keep the window responsive.
            var plan = await Task.Run(() => ClickFileTasks.PlanOrganization(choose.FolderName));
            // An empty plan ends before confirmation; the finally block still clears the busy
            // flag.
            if (plan.Moves.Count == 0)
            {
                AddMessage("整理结果", "没有需要分类的文件，或分类文件夹里已经有同名文件。这次没有移动任何文件。");
                return;
            }
            if (!await ConfirmActionAsync(plan.Describe(), "继续整理")) { Status.Text="已取消，没有移动文件。"; return; }
            Status.Text = "正在整理文件…";
            await Task.Run(() => ClickFileTasks.ExecuteOrganization(plan));
            // The conversation is replaced only after the moves finish, with the file count and an
            // open-folder button.
            Conversation.Children.Clear();
            AddMessage("整理完成", $"已把 {plan.Moves.Count} 个文件放到对应分类文件夹。没有删除或覆盖文件。");
            AddOpenFolderButton(choose.FolderName);
            Status.Text="整理完成，可以打开文件夹查看";
        }
        catch (ClickFileTaskException error) { Status.Text=error.Message; }
        catch { Status.Text="整理没有全部完成，请查看所选文件夹。"; }
        finally
        {
            _localTaskRunning = false;
            UpdateActionState();
        }
    }

    private void Table_Click(object sender, RoutedEventArgs e) => TableChoices.Visibility = Visibility.Visible;

    private async void TableKind_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string picks a template; other senders are ignored.
        if (sender is not Button { Tag: string kind }) return;
        TableChoices.Visibility = Visibility.Collapsed;
        try
        {
            // This runs on the UI thread and never sets _localTaskRunning; the new file goes into
            // the session workspace at the path PlanTablePath returns.
            var template = ClickFileTasks.TableTemplate(kind);
            var output = ClickFileTasks.PlanTablePath(_session.Workspace, template.FileName);
            if (!await ConfirmActionAsync($"准备新建“{Path.GetFileName(output)}”\n\n保存位置：\n{_session.Workspace}\n\n这是一份空白表格，已有文件保持原样。", "创建表格")) { Status.Text="已取消，没有创建表格。"; return; }
            ClickFileTasks.CreateTable(output, template.Content);
            Conversation.Children.Clear();
            AddMessage("表格已做好", $"已创建“{Path.GetFileName(output)}”。");
            AddOpenFolderButton(_session.Workspace);
            Status.Text="表格已做好，可以打开文件夹查看";
        }
        catch { Status.Text="这次没有创建成功，请重新选择表格。"; }
    }

    private async void Material_Click(object sender, RoutedEventArgs e)
    {
        TableChoices.Visibility = Visibility.Collapsed;
        // The filter limits the picker to .txt, .md, .csv and .docx files.
        var choose = new OpenFileDialog{Title="选择要查看的资料", Filter="文档与文字资料|*.txt;*.md;*.csv;*.docx", Multiselect=false};
        if (choose.ShowDialog(this) != true) return;
        try
        {
            _localTaskRunning = true;
            UpdateActionState();
            Status.Text = "正在查看资料…";
            var text = await ClickMaterialReader.ReadAsync(choose.FileName);
            // RunClickTaskAsync catches its own send errors, so only reading errors reach the
            // catches here; the busy flag clears once the send call returns.
            await RunClickTaskAsync("查看资料："+Path.GetFileName(choose.FileName), ClickTaskRequests.ReadSelectedMaterial(choose.FileName,text));
        }
        catch (ClickFileTaskException error) { Status.Text=error.Message; }
        catch { Status.Text="这份资料暂时没有读成功，请选择另一份资料。"; }
        finally
        {
            _localTaskRunning = false;
            UpdateActionState();
        }
    }

    private void AddOpenFolderButton(string folder)
    {
        var button = new Button{Content="打开文件夹",HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Padding=new Thickness(20,10,20,10)};
        button.Click += (_,_)=>
        {
            try
            {
                // UseShellExecute opens the folder with the shell's default handler; a failure
                // only updates the status text.
                Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});
            }
            catch { Status.Text="文件夹暂时没有打开，请稍后再试。"; }
        };
        Conversation.Children.Add(button);
    }

    private async Task RunClickTaskAsync(string title, string request)
    {
        // Clears earlier output so the view shows only this task and its replies.
        Conversation.Children.Clear();
        AddMessage("本次任务", title);
        try { await _session.SendAsync(request); }
        catch { Status.Text="这次没有开始，请稍后再点一次。"; }
    }

    private void AddMessage(string name, string message)
    {
        // Each entry shows the speaker's name on one line and the text below it; the view then
        // scrolls to the newest entry.
        Conversation.Children.Add(new TextBlock{Text=name+"\n"+message,TextWrapping=System.Windows.TextWrapping.Wrap,FontSize=16,Foreground=Brushes.Black,Margin=new Thickness(0,0,0,22)});
        ConversationScroll.ScrollToEnd();
    }

    /// <summary>
    /// Gives the session's confirmation callback a generic proceed label.
    /// </summary>
    private Task<bool> ConfirmAsync(string summary) => ConfirmActionAsync(summary, "继续处理");

    /// <summary>
    /// InvokeAsync runs the dialog on the UI thread whichever thread the caller is on, so session
    /// callbacks can await a decision.
    /// </summary>
    private async Task<bool> ConfirmActionAsync(string summary, string proceedLabel) =>
        await Dispatcher.InvokeAsync(() =>
        {
            if (_closed) return false;
            var dialog = new Window{Owner=this,Title="麻球AI",Width=540,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
            var panel = new StackPanel{Margin=new Thickness(24)};
            panel.Children.Add(new ScrollViewer{MaxHeight=450,Content=new TextBlock{Text=summary,TextWrapping=System.Windows.TextWrapping.Wrap,FontSize=16}});
            var buttons = new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,24,0,0)};
            var ok = new Button { Content = proceedLabel, Padding=new Thickness(22,10,22,10) };
            var cancel = new Button { Content = "取消", IsCancel=true, Padding=new Thickness(22,10,22,10), Margin=new Thickness(12,0,0,0) };
            ok.Click += (_,_) => dialog.DialogResult = true;
            cancel.Click += (_,_) => dialog.DialogResult = false;
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // ShowDialog blocks until DialogResult is set; Cancel, Escape or closing the dialog
            // all yield false.
            return dialog.ShowDialog() == true;
        });
}
