// Stand-in for the game's own data library (Halfling.ObjectText): the tree of an ObjectText file.
// Every node keeps its own text (name, the text between name and value, the value, and the white
// space, comments and separators between members), so an untouched file is saved byte for byte.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Halfling.Serialization;

namespace Halfling.ObjectText {
  public interface IOTNode {
    void Format(OTFormatter formatter);
    string GetDefiningText();
  }

  /// <summary>A member of a group.</summary>
  public interface IOTGroupedNode : IOTNode {
    string Name { get; set; }
    OTGroupNode Parent { get; }
  }

  /// <summary>An item of a list.</summary>
  public interface IOTListedNode : IOTNode { }

  public abstract class OTNode : IOTNode {
    /// <summary>Empty for list items and for members written without a name.</summary>
    public string Name { get; set; } = "";
    /// <summary>The text between the name and the value: " = ", or " : bases\n" before a bracket.</summary>
    internal string Middle = "";
    internal OTContainerNode Container;

    public OTGroupNode Parent => Container as OTGroupNode;
    public OTFile FileRoot => this as OTFile ?? Container?.FileRoot;
    /// <summary>Members of the root are at depth 0.</summary>
    internal int Depth => Container == null ? -1 : Container.Depth + 1;

    internal abstract void WriteValue(StringBuilder sb);

    internal string NodePath => Container == null ? "" : Container.NodePath + "/" + (Name.Length > 0 ? Name : Container.Items.IndexOf(this).ToString());

    public string GetDefiningText() {
      var sb = new StringBuilder(Name).Append(Middle);
      WriteValue(sb);
      return sb.ToString();
    }

    public void Format(OTFormatter formatter) {
      formatter.Apply(this, Depth);
    }
  }

  public abstract class OTFieldNode : OTNode {
    /// <summary>The value as written, quotes included.</summary>
    internal string Raw;

    public string Value {
      get => Raw.StartsWith('"') ? OTParser.Unquote(Raw) : Raw;
      set => Raw = Raw.StartsWith('"') ? OTParser.Quote(value) : value;
    }

    internal override void WriteValue(StringBuilder sb) => sb.Append(Raw);
  }

  public class OTGroupedFieldNode : OTFieldNode, IOTGroupedNode { }

  public class OTListedFieldNode : OTFieldNode, IOTListedNode { }

  /// <summary>A reference, in a group or in a list.</summary>
  public class OTReferenceNode : OTNode, IOTGroupedNode, IOTListedNode {
    /// <summary>The reference as written, "&amp;" included.</summary>
    internal string Raw;

    public string Target => Raw.Substring(1).Trim();

    /// <summary>Follows references that lead to references, across files.</summary>
    public IOTNode FindFinalTarget() {
      OTNode node = this;
      while (node is OTReferenceNode reference) {
        node = OTPath.Resolve(reference.Container, reference.Target)
          ?? throw new SerializationException($"Reference '&{reference.Target}' in '{reference.FileRoot.FilePath}' leads nowhere.");
      }
      return node;
    }

    internal override void WriteValue(StringBuilder sb) => sb.Append(Raw);
  }

  /// <summary>A group, a list or a file: members with the text between them.</summary>
  public abstract class OTContainerNode : OTNode {
    internal readonly List<OTNode> Items = new List<OTNode>();
    /// <summary>Gaps[i] stands before Items[i]; the last one before the closing bracket.</summary>
    internal readonly List<string> Gaps = new List<string> { "" };
    internal readonly List<string> BasePaths = new List<string>();
    internal char Open, Close;

    /// <summary>Bases are read from the group that holds this node, when a lookup needs them.</summary>
    internal IEnumerable<OTContainerNode> Bases => BasePaths.Select(path =>
      OTPath.Resolve(Container, path) as OTContainerNode
        ?? throw new SerializationException($"Base '{path}' in '{FileRoot.FilePath}' leads nowhere."));

    internal OTNode FindOwn(string name) => Items.Find(item => item.Name == name);

    internal SerializationException NoMember(string name) => new SerializationException($"'{NodePath}' in '{FileRoot?.FilePath}' has no member '{name}'.");

    internal OTNode Find(string name) => FindOwn(name) ?? Bases.Select(b => b.Find(name)).FirstOrDefault(found => found != null);

    internal override void WriteValue(StringBuilder sb) {
      if (Open != '\0') sb.Append(Open);
      for (int i = 0; i < Items.Count; i++) {
        sb.Append(Gaps[i]);
        sb.Append(Items[i].Name).Append(Items[i].Middle);
        Items[i].WriteValue(sb);
      }
      sb.Append(Gaps[Items.Count]);
      if (Close != '\0') sb.Append(Close);
    }

    /// <summary>
    /// Puts the members parsed from text right before member index. At the end, the text's
    /// trailing white space goes in front of it, so the closing bracket keeps its own line.
    /// </summary>
    internal List<OTNode> InsertText(int index, string text) {
      var (items, gaps) = OTParser.ParseMembers(this, text);
      string indent = MemberIndent();
      int k = items.Count;
      if (k == 0) {
        Gaps[index] += text;
        return items;
      }
      if (index < Items.Count) {
        Gaps[index] += gaps[0];
        Gaps.InsertRange(index + 1, gaps.Skip(1));
      }
      else {
        string last = Gaps[index];
        Gaps[index] = last.TrimEnd() + Trail(gaps[k]) + gaps[0];
        Gaps.AddRange(gaps.Skip(1).Take(k - 1));
        Gaps.Add(gaps[k].TrimEnd() + Trail(last));
      }
      Items.InsertRange(index, items);
      for (int i = System.Math.Max(index, 1); i <= index + k && i < Items.Count; i++) Separate(i, indent);
      return items;
    }

    internal bool RemoveAt(int index) {
      if (index < 0) return false;
      Gaps[index] = Gaps[index].TrimEnd() + Trail(Gaps[index + 1]);
      Gaps.RemoveAt(index + 1);
      Items.RemoveAt(index);
      if (index > 0 && index < Items.Count) Separate(index, MemberIndent());
      return true;
    }

    internal void Clear() {
      string last = Trail(Gaps[Items.Count]);
      Items.Clear();
      Gaps.Clear();
      Gaps.Add(last);
    }

    /// <summary>Where two members would touch, a line break and the indentation go between them.</summary>
    private void Separate(int index, string indent) {
      if (!OTParser.Separates(Gaps[index])) Gaps[index] = Gaps[index].TrimEnd() + "\n" + indent;
    }

    /// <summary>The indentation of the members as written, else one tab a level.</summary>
    private string MemberIndent() {
      for (int i = Items.Count - 1; i >= 0; i--) {
        string line = Gaps[i].Substring(Gaps[i].LastIndexOf('\n') + 1);
        if (Gaps[i].Contains('\n') && line.Trim().Length == 0) return line;
      }
      return new string('\t', Depth + 1);
    }

    private static string Trail(string gap) => gap.Substring(gap.TrimEnd().Length);
  }

  /// <summary>Own members only.</summary>
  public class OTLocalChildren<T> : IEnumerable<T> where T : class, IOTNode {
    private readonly OTContainerNode _owner;

    internal OTLocalChildren(OTContainerNode owner) {
      _owner = owner;
    }

    public int Count => _owner.Items.Count;

    public T this[string name] => (T)(IOTNode)_owner.FindOwn(name) ?? throw _owner.NoMember(name);

    public bool Contains(string name) => _owner.FindOwn(name) != null;

    public int IndexOf(IOTNode node) => _owner.Items.IndexOf(node as OTNode);

    /// <summary>Parses text into members, puts them right before member index and returns them.</summary>
    public List<T> Insert(int index, string text) => _owner.InsertText(index, text).Cast<T>().ToList();

    public List<T> Add(string text) => Insert(Count, text);

    public bool Remove(IOTNode node) => _owner.RemoveAt(IndexOf(node));

    public bool Remove(string name) => Remove(_owner.FindOwn(name));

    public void Clear() => _owner.Clear();

    public IEnumerator<T> GetEnumerator() => _owner.Items.Cast<T>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class OTGroupNode : OTContainerNode, IEnumerable<IOTGroupedNode> {
    internal OTGroupNode() {
      Open = '{';
      Close = '}';
    }

    public OTLocalChildren<IOTGroupedNode> LocalChildren => new OTLocalChildren<IOTGroupedNode>(this);

    /// <summary>An own or inherited member.</summary>
    public IOTGroupedNode this[string name] => (IOTGroupedNode)Find(name) ?? throw NoMember(name);

    public bool Contains(string name) => Find(name) != null;

    public bool ExistsAtPath(string path) => OTPath.Resolve(this, path) != null;

    /// <summary>The file's path and the node's path in it.</summary>
    public string PathWithFile => FileRoot.FilePath + ":" + NodePath;

    /// <summary>The bracketed part, without name or bases.</summary>
    public string GetBodyText() {
      var sb = new StringBuilder();
      WriteValue(sb);
      return sb.ToString();
    }

    /// <summary>Own members, then inherited ones not hidden by an own member of that name.</summary>
    public IEnumerator<IOTGroupedNode> GetEnumerator() {
      var seen = new HashSet<string>(Items.Select(item => item.Name));
      var inherited = Bases.OfType<OTGroupNode>().SelectMany(b => b).Where(member => member.Name.Length == 0 || seen.Add(member.Name));
      return Items.Cast<IOTGroupedNode>().Concat(inherited.ToList()).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class OTGroupedGroupNode : OTGroupNode, IOTGroupedNode { }

  public class OTListedGroupNode : OTGroupNode, IOTListedNode { }

  /// <summary>A list, in a group or in a list.</summary>
  public class OTListNode : OTContainerNode, IOTGroupedNode, IOTListedNode, IEnumerable<IOTListedNode> {
    internal OTListNode() {
      Open = '[';
      Close = ']';
    }

    public OTLocalChildren<IOTListedNode> LocalChildren => new OTLocalChildren<IOTListedNode>(this);

    public IEnumerator<IOTListedNode> GetEnumerator() => Items.Cast<IOTListedNode>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>The root group of a file. A file is loaded once per full path and shared.</summary>
  public class OTFile : OTGroupNode {
    private static readonly Dictionary<string, OTFile> s_loaded = new Dictionary<string, OTFile>();

    public string FilePath { get; }

    public OTFile(string path) {
      Open = Close = '\0';
      FilePath = Path.GetFullPath(path);
      var (items, gaps) = OTParser.ParseMembers(this, File.ReadAllText(FilePath));
      Items.AddRange(items);
      Gaps.Clear();
      Gaps.AddRange(gaps);
      s_loaded[FilePath] = this;
    }

    internal static OTFile Load(string path) {
      string fullPath = Path.GetFullPath(path);
      if (s_loaded.TryGetValue(fullPath, out var file)) return file;
      if (!File.Exists(fullPath)) throw new SerializationException($"Could not load '{fullPath}': the file does not exist.");
      return new OTFile(fullPath);
    }

    public void Save() {
      File.WriteAllText(FilePath, GetBodyText());
    }
  }
}
