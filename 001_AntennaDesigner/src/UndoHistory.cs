using System;
using System.Collections.Generic;

namespace AntennaDesigner;

/// <summary>Document-level undo/redo, consecutive edits merging into one step.</summary>
public sealed class UndoHistory
{
    /// <summary>
    /// The newest saved state sits at the end; Undo takes from here and Redo pushes back here.
    /// </summary>
    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];
    private string _current = "";
    private DateTime _lastChange = DateTime.MinValue;
    /// <summary>
    /// Outside a group, an edit within 700 ms of the previous one folds into its step. Each Record
    /// moves the window on, so edits at 0, 500 and 1100 ms make a single step.
    /// </summary>
    private static readonly TimeSpan Merge = TimeSpan.FromMilliseconds(700);
    private const int Limit = 100;
    private bool _grouping;
    private bool _groupPushed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Begins an interaction group (a drag or a resize): every subsequent
    /// <see cref="Record"/> merges into ONE undo step covering the whole
    /// interaction, as one drag is one step, not one per mouse-move.
    /// </summary>
    public void BeginGroup()
    {
        _grouping = true;
        // Cleared so the first change inside the new group pushes its baseline.
        _groupPushed = false;
    }

    /// <summary>Ends the interaction group; edits made within the merge window still merge.</summary>
    public void EndGroup()
    {
        _grouping = false;
        // Starting the window at release lets an edit made within 700 ms afterwards fold into the
        // drag's step.
        _lastChange = DateTime.UtcNow;
    }

    /// <summary>Empties the stacks and sets the baseline (new document).</summary>
    public void Reset(string state)
    {
        _undo.Clear();
        _redo.Clear();
        _current = state;
        // With no undo entries the next edit cannot fold, so it always starts its own step.
        _lastChange = DateTime.MinValue;
    }

    /// <summary>
    /// Replaces the whole document in one move:
    /// Reset to <paramref name="state"/>, then push <paramref name="previous"/>
    /// so Undo comes straight back to it.
    /// </summary>
    public void ReplaceDesign(string previous, string state)
    {
        Reset(state);
        // Reset has already emptied redo. The replacement's own edits start a fresh step because
        // the window was cleared.
        _undo.Add(previous);
    }

    /// <summary>Records the latest state as current without adding an undo step.</summary>
    public void Adopt(string state) => _current = state;

    /// <summary>Records the latest state, folding rapid consecutive changes together.</summary>
    public void Record(string state)
    {
        // An unchanged state adds no step and leaves redo intact.
        if (state == _current) return;
        var now = DateTime.UtcNow;
        // Inside a group, every change is the same step: the baseline is
        // recorded once, then nothing else merges or duplicates it.
        bool fold = _grouping ? _groupPushed
            : _undo.Count > 0 && now - _lastChange <= Merge;
        if (!fold)
        {
            // Set outside groups too; BeginGroup clears it before it matters.
            _groupPushed = true;
            _undo.Add(_current);
            // Holds at most 100 steps: the 101st push drops the oldest.
            if (_undo.Count > Limit) _undo.RemoveAt(0);
        }
        _redo.Clear();               // a new edit ends the redo branch
        _current = state;
        _lastChange = now;
    }

    /// <summary>The previous state, or null when there is nothing to undo.</summary>
    public string? Undo()
    {
        if (_undo.Count == 0) return null;
        _redo.Add(_current);
        _current = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _lastChange = DateTime.MinValue; // an undo starts a fresh step
        return _current;
    }

    /// <summary>The next state, or null when there is nothing to redo.</summary>
    public string? Redo()
    {
        if (_redo.Count == 0) return null;
        _undo.Add(_current);
        _current = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // The next edit after a redo starts its own step instead of folding into the redone state.
        _lastChange = DateTime.MinValue;
        return _current;
    }
}
