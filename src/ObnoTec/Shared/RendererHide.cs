namespace ObnoTec.Shared;

// One hide scope. Repeated requests do not overwrite the original value, and
// the value is not restored while others own the state.
internal struct RendererHide
{
    private bool _hidden;

    private int _saved;

    /// <summary>
    /// Returns true when the caller still has to write hiddenValue. A repeated Hide keeps the first
    /// saved value.
    /// </summary>
    public bool Hide(int current, int hiddenValue)
    {
        if (!_hidden)
        {
            _hidden = true;
            _saved = current;
        }

        return current != hiddenValue;
    }

    /// <summary>
    /// Always ends the scope. value is meaningful only when this returns true.
    /// </summary>
    public bool Restore(bool othersOwnState, out int value)
    {
        value = 0;
        if (!_hidden)
        {
            return false;
        }

        _hidden = false;
        if (othersOwnState)
        {
            return false;
        }

        value = _saved;
        return true;
    }
}
