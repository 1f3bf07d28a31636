namespace Lanvivik.Core.Text;

/// <summary>Which structural folds the editor offers.</summary>
public enum FoldStyle { None, Braces, Markup, Indentation }
