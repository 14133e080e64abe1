namespace ScnShot.Core.Undo;

public interface IUndoableCommand
{
    string Description { get; }
    void Execute();
    void Undo();
}
