using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZALVAREN.Documentation.Contracts
{
  /// <summary>
  /// One row of a page: a label and value, a message, a picture or a table.
  /// </summary>
  public class ElementResult
  {
    public string Name { get; set; }

    public string Text { get; set; } = "";

    public string Value { get; set; } = "";

    public string Message { get; set; } = "";

    public string Description { get; set; }

    /// <summary>The name of an entry of <see cref="Navigation.Pictures"/>.</summary>
    public string Picture { get; set; }

    public string TestResult { get; set; }

    public bool Visible { get; set; } = true;

    public bool Synchronized { get; set; } = true;

    public bool IsIndented { get; set; }

    public bool IsBold { get; set; }

    public bool IsItalic { get; set; }

    public double SpacingBefore { get; set; }

    [XmlIgnore]
    public bool SpacingBeforeSpecified { get; set; }

    public double SpacingAfter { get; set; }

    [XmlIgnore]
    public bool SpacingAfterSpecified { get; set; }

    /// <summary>The columns of a table.</summary>
    public List<ArrayElement> ArrayElements { get; set; } = new List<ArrayElement>();

    public List<SignatureLineCell> SignatureLine { get; set; } = new List<SignatureLineCell>();

    [XmlIgnore]
    public bool SignatureLineSpecified { get; set; }
  }

  /// <summary>
  /// One column of a table: its caption, its cells and its width in percent of the table.
  /// </summary>
  public class ArrayElement
  {
    public string Text { get; set; } = "";

    public List<ArrayElementRow> Rows { get; set; } = new List<ArrayElementRow>();

    public double Width { get; set; }

    [XmlIgnore]
    public bool WidthSpecified { get; set; }
  }

  public class ArrayElementRow
  {
    public string Text { get; set; } = "";

    public string Value { get; set; } = "";
  }

  /// <summary>
  /// One cell of a signature line: its caption and its relative width.
  /// </summary>
  public class SignatureLineCell
  {
    public string Text { get; set; } = "";

    public double Width { get; set; }

    [XmlIgnore]
    public bool WidthSpecified { get; set; }
  }
}
