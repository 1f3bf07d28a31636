/*
 * Names four caret movements as plain values of an enum.
 */
namespace Lanvivik.Core.Text;

public enum CaretMove { Left, Right, Home, End }
