using System.Collections.Generic;

namespace ZALVAREN.Documentation.Contracts
{
  /// <summary>
  /// One page of the documentation: a heading, its rows and its child pages.
  /// </summary>
  public class NavPage
  {
    public string Name { get; set; }

    public string Text { get; set; }

    public List<ElementResult> Items { get; set; } = new List<ElementResult>();

    public List<NavPage> ChildNavPages { get; set; } = new List<NavPage>();

    public bool AddPageBreak { get; set; }

    public bool Underlined { get; set; }

    /// <summary>The label column's share of the width in percent; -1 inherits the parent's.</summary>
    public int TabPosPercent { get; set; } = -1;
  }
}
