/*
 * Hosts a chat with an AgentLoop that is created asynchronously when the window loads. Each sent
 * message runs one agent turn on a thread-pool thread, and the agent's events are posted back to
 * the UI thread. There, streamed text goes into the transcript and each finished tool call becomes
 * a row in the tool list that carries its arguments and full result. The _cts field marks a
 * running turn: SendAsync refuses to start while it is set, and both Stop and closing the window
 * cancel it.
 */
using System.Drawing;
using System.Text.Json;
using LanbeTia.Agent;

namespace LanbeTia.Agent.UI;

/// <summary>
/// The chat window: a transcript, a live tool-progress list, the input box, and a token-budget
/// readout. Tool details (the exact call and its arguments) are one click away.
/// </summary>
public sealed class AgentChatForm : Form
{
    /// <summary>
    /// Awaited once in the Load handler; until that completes, _agent stays null and SendAsync does
    /// nothing.
    /// </summary>
    private readonly Func<Task<AgentLoop>> _start;
    private AgentLoop? _agent;
    /// <summary>
    /// Non-null only while a turn runs; it blocks a second send and decides whether Stop is
    /// enabled.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Font? _bold;

    private readonly RichTextBox _log = new() { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = true };
    private readonly ListView _toolsView = new()
    {
        Dock = DockStyle.Bottom, Height = 120, View = View.Details, FullRowSelect = true,
    };
    private readonly TextBox _input = new() { Dock = DockStyle.Fill, Multiline = true, Height = 54 };
    private readonly Button _send = new() { Text = "Send", Dock = DockStyle.Right, Width = 80 };
    private readonly Button _stop = new() { Text = "Stop", Dock = DockStyle.Right, Width = 70, Enabled = false };
    private readonly Button _new = new() { Text = "New chat", Dock = DockStyle.Right, Width = 80 };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 20, Text = "Starting the assistant…" };

    public AgentChatForm(Func<Task<AgentLoop>> start)
    {
        _start = start;
        Text = "WyneAI";
        Width = 760; Height = 640; StartPosition = FormStartPosition.CenterParent;

        _toolsView.Columns.Add("Tool", 150);
        _toolsView.Columns.Add("Result", 560);
        _toolsView.ItemActivate += (_, _) =>
        {
            // The Tag string is the arguments-and-result text that OnEvent builds for a finished
            // tool.
            if (_toolsView.SelectedItems.Count == 1 && _toolsView.SelectedItems[0].Tag is string detail)
                MessageBox.Show(this, detail, "Tool details");
        };

        var inputRow = new Panel { Dock = DockStyle.Bottom, Height = 56 };
        inputRow.Controls.Add(_input);
        inputRow.Controls.Add(_new);
        inputRow.Controls.Add(_stop);
        inputRow.Controls.Add(_send);
        Controls.Add(_log);
        Controls.Add(_toolsView);
        Controls.Add(inputRow);
        Controls.Add(_status);

        _send.Click += async (_, _) => await SendAsync();
        _stop.Click += (_, _) => _cts?.Cancel();
        // The speaker labels' bold font is made once and released with the window.
        Disposed += (_, _) => _bold?.Dispose();
        _new.Click += (_, _) =>
        {
            _agent?.Reset();
            _log.Clear();
            _toolsView.Items.Clear();
            UpdateStatus();
        };
        _input.KeyDown += async (_, e) =>
        {
            // Enter sends and Shift+Enter keeps its normal newline; suppressing the key press
            // keeps the Enter out of the text box.
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                await SendAsync();
            }
        };

        Load += async (_, _) =>
        {
            // Stop stays disabled here because no _cts exists yet.
            SetBusy(true);
            try
            {
                _agent = await _start();
                Append("WyneAI", "Hi! I'm WyneAI. Ask me anything, or tell me what to set up.\n");
            }
            catch (Exception ex)
            {
                // On failure _agent stays null, so later sends are ignored.
                Append("Error", ex.Message + "\n");
            }
            finally
            {
                SetBusy(false);
                UpdateStatus();
            }
        };
    }

    private async Task SendAsync()
    {
        var text = _input.Text.Trim();
        // Blank input, an agent that is still starting or failed to start, or a turn already in
        // progress each make the send a no-op.
        if (text.Length == 0 || _agent is null || _cts is not null) return;

        _input.Clear();
        Append("You", text + "\n");
        // Writes the bold speaker label with no text, so the streamed reply appends after it.
        Append("WyneAI", "");

        // Created before SetBusy so that Stop is enabled for this turn.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            // The turn runs off the UI thread; each event is posted back with BeginInvoke, so
            // OnEvent touches controls only on the UI thread.
            await Task.Run(() => _agent.RunTurnAsync(text, e => BeginInvoke(new Action(() => OnEvent(e))), _cts.Token));
        }
        catch (OperationCanceledException)
        {
            Append(null, "\n[stopped]\n");
        }
        catch (Exception ex)
        {
            Append("Error", ex.Message + "\n");
        }
        finally
        {
            // Cleared before SetBusy(false), so Stop ends up disabled and the next send is
            // allowed.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
            UpdateStatus();
        }
    }

    private void OnEvent(AgentEvent e)
    {
        switch (e)
        {
            case TextDelta t:
                _log.AppendText(t.Text);
                break;
            case ToolStarted ts:
                _log.AppendText("\n  ⚙ used tool: " + ts.Call.Name + "\n");
                break;
            case ToolFinished tf:
                // The row shows a tick or a cross and only the first line of the result; the Tag
                // keeps the indented arguments plus the whole result.
                var item = new ListViewItem(new[] { tf.Call.Name, (tf.Result.Ok ? "✓ " : "✗ ") + FirstLine(tf.Result.Text) })
                {
                    Tag = "Arguments:\n" + Pretty(tf.Call.ArgumentsJson) + "\n\nResult:\n" + tf.Result.Text,
                };
                _toolsView.Items.Add(item);
                item.EnsureVisible();
                break;
            case AgentNotice n:
                _log.AppendText("\n[" + n.Text + "]\n");
                break;
            case TurnDone:
                _log.AppendText("\n\n");
                break;
        }
        _log.ScrollToCaret();
        UpdateStatus();
    }

    private static string FirstLine(string s)
    {
        // For example, "done" followed by a newline and "extra" gives "done"; text with no newline
        // is returned whole.
        var nl = s.IndexOf('\n');
        return nl < 0 ? s : s[..nl];
    }

    private static string Pretty(string json)
    {
        // Re-serialises valid JSON with indentation; anything that fails to parse is shown as
        // given.
        try { return JsonSerializer.Serialize(JsonDocument.Parse(json).RootElement, new JsonSerializerOptions { WriteIndented = true }); }
        catch { return json; }
    }

    private void Append(string? who, string text)
    {
        if (who is not null)
        {
            // The bold font is created on first use and then reused; SelectionFont is reset
            // afterwards so the message body is regular weight.
            _log.SelectionFont = _bold ??= new Font(_log.Font, FontStyle.Bold);
            _log.AppendText(who + ": ");
            _log.SelectionFont = _log.Font;
        }
        _log.AppendText(text);
    }

    private void SetBusy(bool b)
    {
        _send.Enabled = !b;
        // New chat waits for the running turn to end, so the reset never races it.
        _new.Enabled = !b;
        _stop.Enabled = b && _cts is not null;
    }

    private void UpdateStatus()
    {
        if (_agent is null) return;
        var b = _agent.Budget;
        // Context and limit use integer division by 1024 and usage divides by 1000 with one
        // decimal: a window of 8192 shows 8k, and 12345 used shows 12.3k.
        _status.Text =
            $"Context {b.ContextWindow / 1024}k · session {b.Used / 1000.0:0.#}k / {b.SessionLimit / 1024}k tokens · runs offline on this PC";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Requests cancellation of any running turn as the window closes.
        _cts?.Cancel();
        base.OnFormClosing(e);
    }
}
