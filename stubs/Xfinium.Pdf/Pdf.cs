// A stand-in for the Xfinium.Pdf library, which no registry here serves. It holds only the types
// and members that PdfGenerator calls and writes real PDFs through SkiaSharp's PDF backend.
// XmpMetadata, tagging (EnableAutomaticTagging, PdfStructureElement, ParentStructureElementFor...)
// and the document outline have no effect: SkiaSharp's PDF output has no call for them.
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Xfinium.Pdf
{
  /// <summary>The document information written as the PDF's metadata.</summary>
  public class PdfDocumentInformation
  {
    public string Title { get; set; }

    public string Creator { get; set; }

    public string Producer { get; set; }

    public string Keywords { get; set; }
  }

  /// <summary>XMP metadata; it has no effect in this stand-in.</summary>
  public class PdfXmpMetadata
  {
  }

  /// <summary>A page of a document: its size and what is drawn on it, in order.</summary>
  public class PdfPage
  {
    internal readonly List<Action<SKCanvas>> Operations = new List<Action<SKCanvas>>();

    internal PdfPage(double width, double height)
    {
      Width = width;
      Height = height;
    }

    public double Width { get; }

    public double Height { get; }
  }
}
