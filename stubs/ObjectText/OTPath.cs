// Stand-in for the game's own data library (Halfling.ObjectText): follows paths such as
// "<file.txt>/Part/Components", "&../Field", "/Root/Member" and "^/0/Components".
using System.IO;

namespace Halfling.ObjectText {
  internal static class OTPath {
    /// <summary>
    /// The node that path leads to from start (a group or list), or null where it leads nowhere.
    /// References met on the way are followed; a missing file is an error.
    /// </summary>
    internal static OTNode Resolve(OTNode start, string path) {
      OTNode node = start;
      if (path.StartsWith('<')) {
        int end = path.IndexOf('>');
        string file = path.Substring(1, end - 1);
        node = OTFile.Load(file.StartsWith("./") ? file : Path.Combine(Path.GetDirectoryName(start.FileRoot.FilePath), file));
        path = path.Substring(end + 1);
      }
      else if (path.StartsWith('/')) {
        node = start.FileRoot;
      }

      string[] segments = path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < segments.Length && node != null; i++) {
        node = Deref(node);
        if (segments[i] == "..") node = node.Container;
        else if (segments[i] == "^" && node is OTContainerNode holder && i + 1 < segments.Length && int.TryParse(segments[i + 1], out int baseIndex)) {
          i++;
          node = baseIndex < holder.BasePaths.Count ? System.Linq.Enumerable.ElementAt(holder.Bases, baseIndex) : null;
        }
        else node = (node as OTContainerNode)?.Find(segments[i]);
      }
      return node;
    }

    /// <summary>The node itself, or the final target where it is a reference.</summary>
    internal static OTNode Deref(OTNode node) => node is OTReferenceNode reference ? (OTNode)reference.FindFinalTarget() : node;
  }
}
