/*
 * Lets non-UI code ask the user to confirm an action or pick an executable, running each dialog on
 * the owner's UI thread and returning the answer as a task.
 */
namespace LanbeTia.Agent.UI;

/// <summary>
/// The app's confirmation and picker surface.
/// </summary>
public sealed class WinFormsPrompts : IConfirmer, IUserPicker
{
    private readonly Control _owner;
    public WinFormsPrompts(Control owner) => _owner = owner;

    public Task<bool> ConfirmAsync(ConfirmRequest request, CancellationToken ct) =>
        OnUi(() => ConfirmDialog.Ask(_owner.FindForm(), request));

    public Task<string?> PickExecutableAsync(string reason, CancellationToken ct) => OnUi<string?>(() =>
    {
        // Null if the user declines the explanation or closes the file picker without choosing.
        if (MessageBox.Show(_owner.FindForm(), reason, "WyneAI", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return null;
        using var ofd = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe", Title = "Pick the program to allow" };
        return ofd.ShowDialog(_owner.FindForm()) == DialogResult.OK ? ofd.FileName : null;
    });

    private Task<T> OnUi<T>(Func<T> f)
    {
        // On the UI thread the dialog runs at once; otherwise it is posted, and the task completes
        // when it finishes, carrying any exception.
        if (!_owner.InvokeRequired) return Task.FromResult(f());
        var tcs = new TaskCompletionSource<T>();
        _owner.BeginInvoke(new Action(() =>
        {
            try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); }
        }));
        return tcs.Task;
    }
}
