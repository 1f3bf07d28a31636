namespace Lanvivik.Core.Text;

/// <summary>Whitespace style of the text an editor is opened in.</summary>
public enum IndentStyle { Unknown, Spaces, Tabs }
