namespace Lanvivik.Core.Text;

/// <summary>
/// A selection from <see cref="Start"/> to <see cref="End"/>; an empty one is a bare caret.
/// </summary>
public readonly record struct Region(int Start, int End)
{
    public bool IsEmpty => Start == End;

    public int Length => End - Start;
}

/// <summary>Replace <see cref="Length"/> characters at <see cref="Offset"/> with <see cref="Text"/>.</summary>
public readonly record struct TextEdit(int Offset, int Length, string Text);
