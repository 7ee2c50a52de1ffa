using System.IO;

namespace ZALVAREN.Documentation.Fonts
{
  public enum FontWeight
  {
    Normal,
    Bold
  }

  /// <summary>
  /// Hands out the TrueType fonts embedded in the library.
  /// </summary>
  public static class FontProvider
  {
    /// <summary>
    /// Returns a new stream of the font for the language: a Japanese one for "JA" or "1041"
    /// (it has one weight, which serves both), else a Latin one of the given weight.
    /// </summary>
    public static Stream Get(string languageId, FontWeight weight)
    {
      var name = (languageId == "JA" || languageId == "1041") ? "Japanese" : "Latin." + weight;
      return typeof(FontProvider).Assembly.GetManifestResourceStream(typeof(FontProvider).Namespace + "." + name + ".ttf");
    }
  }
}
