// A stand-in for the Xfinium.Pdf library (see Pdf.cs). Tagging has no effect: SkiaSharp's PDF
// output has no call for a structure tree.
namespace Xfinium.Pdf.LogicalStructure
{
  public class PdfStructureElement
  {
    public PdfStructureElement(string type)
    {
    }

    public string Title { get; set; }

    public void AppendChild(PdfStructureElement child)
    {
      // No effect: see above.
    }
  }
}
