// Stand-in for the game's own data library (Halfling.ObjectText): lays a node out anew.
using System.Linq;

namespace Halfling.ObjectText {
  public static class OTFormatters {
    /// <summary>One member a line, one tab a level, brackets on their own lines.</summary>
    public static readonly OTFormatter HumanReadable = new OTFormatter("\t", "\n");
  }

  public class OTFormatter {
    private readonly string _indent;
    private readonly string _newLine;

    internal OTFormatter(string indent, string newLine) {
      _indent = indent;
      _newLine = newLine;
    }

    /// <summary>Rewrites the node's own text; the text around it stays.</summary>
    internal void Apply(OTNode node, int depth) {
      string own = _newLine + string.Concat(Enumerable.Repeat(_indent, System.Math.Max(depth, 0)));
      if (!(node is OTContainerNode container)) {
        node.Middle = node.Name.Length > 0 ? " = " : "";
        return;
      }

      string bases = container.BasePaths.Count > 0 ? " : " + string.Join(", ", container.BasePaths) : "";
      container.Middle = node.Name.Length > 0 || bases.Length > 0 ? bases + own : "";
      container.Gaps.Clear();
      foreach (var item in container.Items) {
        container.Gaps.Add(own + _indent);
        Apply(item, depth + 1);
      }
      container.Gaps.Add(own);
    }
  }
}
