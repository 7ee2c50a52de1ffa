using System.Collections.Generic;

namespace ZALVAREN.Documentation.Fonts
{
  /// <summary>
  /// Japanese line breaking: cuts a text into the pieces between which a line may break.
  /// </summary>
  public static class LineBreakerJapanese
  {
    // Characters that may not start a line: closing brackets, punctuation, small kana, prolonged
    // sound mark, middle dot and iteration marks.
    private const string NoLineStart = ")]}.,:;!?%、。，．：；！？」』）】〉》〕］｝ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶー・ゝゞヽヾ々";

    // Characters that may not end a line: opening brackets.
    private const string NoLineEnd = "([{「『（【〈《〔［｛";

    /// <summary>
    /// Returns the pieces of the text in order; joined they give the text back. No piece starts
    /// with a character that may not start a line or ends with one that may not end a line, a
    /// run of Latin letters and digits stays one piece, and spaces stay with the piece before them.
    /// </summary>
    public static IEnumerable<string> Split(string text)
    {
      var start = 0;
      for (var i = 1; i < text.Length; i++)
      {
        var previous = text[i - 1];
        var current = text[i];
        var keep = NoLineStart.IndexOf(current) >= 0 || NoLineEnd.IndexOf(previous) >= 0 || char.IsWhiteSpace(current)
          || (IsLatinLetterOrDigit(previous) && IsLatinLetterOrDigit(current));
        if (!keep)
        {
          yield return text.Substring(start, i - start);
          start = i;
        }
      }

      if (start < text.Length)
        yield return text.Substring(start);
    }

    private static bool IsLatinLetterOrDigit(char c)
    {
      return c < '\u0250' && char.IsLetterOrDigit(c);
    }
  }
}
