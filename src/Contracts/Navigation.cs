using System.Collections.Generic;

namespace ZALVAREN.Documentation.Contracts
{
  /// <summary>
  /// The root of the documentation data, read by XmlSerializer from a &lt;Navigation&gt; element.
  /// </summary>
  public class Navigation
  {
    /// <summary>The root pages.</summary>
    public List<NavPage> Items { get; set; } = new List<NavPage>();

    /// <summary>The document's settings and labels (read by name) and the device values.</summary>
    public List<ElementResult> DeviceData { get; set; } = new List<ElementResult>();

    public List<Picture> Pictures { get; set; } = new List<Picture>();
  }
}
