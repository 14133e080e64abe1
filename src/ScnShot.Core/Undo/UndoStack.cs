/*
 * Keeps a linear undo/redo history of commands held in two stacks. Execute runs a command and then
 * records it, while PushExecuted only records a command that was already applied. Undo and redo
 * move a command between the stacks, and each change raises StateChanged so views can refresh.
 */
namespace ScnShot.Core.Undo;

public interface IUndoableCommand
{
    string Description { get; }
    void Execute();
    void Undo();
}

/// <summary>
/// Linear undo/redo history of editor commands. A new command clears the redo branch.
/// </summary>
public sealed class UndoStack
{
    private readonly Stack<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();

    public event EventHandler? StateChanged;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? NextUndoDescription => CanUndo ? _undo.Peek().Description : null;
    public string? NextRedoDescription => CanRedo ? _redo.Peek().Description : null;

    /// <summary>Runs the command and records it.</summary>
    public void Execute(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        command.Execute();
        // The command is recorded only after Execute returns, so a command that throws is never
        // pushed.
        PushExecuted(command);
    }

    /// <summary>Records a command whose change was already applied (e.g. by a drag).</summary>
    public void PushExecuted(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        _undo.Push(command);
        _redo.Clear();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool TryUndo()
    {
        // When the history is empty this returns false and does not raise StateChanged.
        if (!_undo.TryPop(out var command)) return false;
        command.Undo();
        // For example, executing A and then B, followed by one undo, leaves undo holding [A] and
        // redo holding [B]. A redo then re-executes B and restores undo to [A, B].
        _redo.Push(command);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool TryRedo()
    {
        if (!_redo.TryPop(out var command)) return false;
        command.Execute();
        _undo.Push(command);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
