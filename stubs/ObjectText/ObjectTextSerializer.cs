// Stand-in for the game's own data library (Halfling.Serialization.ObjectText): reads and writes
// values at paths in an ObjectText tree.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Halfling.ObjectText;

namespace Halfling.Serialization.ObjectText {
  public class ObjectTextSerializer {
    private readonly bool _preserveFormatting;

    /// <summary>Without preserveFormatting, each member written is laid out HumanReadable.</summary>
    public ObjectTextSerializer(bool preserveFormatting) {
      _preserveFormatting = preserveFormatting;
    }

    /// <summary>T is string, bool (any case), another convertible type, or List&lt;string&gt;.</summary>
    public T ReadFromPath<T>(IOTNode node, string path) {
      return Read<T>(OTPath.Resolve((OTNode)node, path)
        ?? throw new SerializationException($"Nothing at '{path}' from '{((OTNode)node).NodePath}' in '{((OTNode)node).FileRoot.FilePath}'."), path);
    }

    public T ReadOptionalFromPath<T>(IOTNode node, string path, T defaultValue) {
      var found = OTPath.Resolve((OTNode)node, path);
      return found == null ? defaultValue : Read<T>(found, path);
    }

    private static T Read<T>(OTNode found, string path) {
      found = OTPath.Deref(found);
      if (typeof(T) == typeof(List<string>) && found is OTListNode list)
        return (T)(object)list.Items.Select(item => ValueOf(OTPath.Deref(item), path)).ToList();
      return (T)System.Convert.ChangeType(ValueOf(found, path), typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An own member of that name gets the new value in place; else a new member is added at the
    /// end of the group.
    /// </summary>
    public void WriteToPath<T>(IOTNode node, string path, T value) {
      int slash = path.LastIndexOf('/');
      var group = (OTContainerNode)(slash < 0 ? node : OTPath.Deref(OTPath.Resolve((OTNode)node, path.Substring(0, slash))
        ?? throw new SerializationException($"Nothing at '{path}' in '{((OTNode)node).FileRoot.FilePath}'.")));
      string name = path.Substring(slash + 1);
      string text = value is IEnumerable<string> items
        ? "[" + string.Join(", ", items.Select(OTParser.Quote)) + "]"
        : value is string s ? OTParser.Quote(s)
        : value is bool b ? (b ? "true" : "false")
        : System.Convert.ToString(value, CultureInfo.InvariantCulture);

      var old = group.FindOwn(name);
      int index = group.Items.IndexOf(old);
      var written = old;
      if (old is OTFieldNode field && !text.StartsWith('[')) {
        field.Raw = text;
      }
      else if (old == null) {
        written = group.InsertText(group.Items.Count, $"{name} = {text}")[0];
      }
      else {
        var (parsed, _) = OTParser.ParseMembers(group, $"{name} = {text}");
        written = parsed[0];
        if (old is OTListNode oldList && written is OTListNode newList) {
          oldList.Items.Clear();
          oldList.Items.AddRange(newList.Items);
          oldList.Items.ForEach(item => item.Container = oldList);
          oldList.Gaps.Clear();
          oldList.Gaps.AddRange(newList.Gaps);
          written = oldList;
        }
        else {
          if (!(old is OTContainerNode) && !(written is OTContainerNode)) written.Middle = old.Middle;
          group.Items[index] = written;
        }
      }
      if (!_preserveFormatting) written.Format(OTFormatters.HumanReadable);
    }

    private static string ValueOf(OTNode node, string path) => (node as OTFieldNode)?.Value
      ?? throw new SerializationException($"'{path}' in '{node.FileRoot.FilePath}' is not a value.");
  }
}
