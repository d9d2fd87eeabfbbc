// Stand-in for the game's own data library (Halfling.ObjectText): reads ObjectText into nodes
// that keep every character of the text, so that writing them back gives the same text.
using System.Collections.Generic;
using System.Text;
using Halfling.Serialization;

namespace Halfling.ObjectText {
  internal class OTParser {
    private readonly string _text;
    private readonly string _file;
    private int _pos;

    private OTParser(string text, string file) {
      _text = text;
      _file = file;
    }

    private char Current => _pos < _text.Length ? _text[_pos] : '\0';
    private bool AtComment => Current == '/' && _pos + 1 < _text.Length && (_text[_pos + 1] == '/' || _text[_pos + 1] == '*');

    /// <summary>Parses text as the members of owner: the members, and the n + 1 gaps around them.</summary>
    internal static (List<OTNode>, List<string>) ParseMembers(OTContainerNode owner, string text) {
      var parser = new OTParser(text, owner.FileRoot?.FilePath);
      var items = new List<OTNode>();
      var gaps = new List<string>();
      parser.ReadBody(owner, '\0', items, gaps);
      return (items, gaps);
    }

    private void ReadBody(OTContainerNode owner, char close, List<OTNode> items, List<string> gaps) {
      while (true) {
        gaps.Add(ReadGap());
        if (_pos >= _text.Length) {
          if (close != '\0') throw Error($"'{close}' expected before the end of the text");
          return;
        }
        if (Current == close) {
          _pos++;
          return;
        }
        if (Current == '}' || Current == ']') throw Error($"unexpected '{Current}'");
        OTNode node = owner is OTListNode ? ReadValue(false) : ReadMember();
        node.Container = owner;
        items.Add(node);
      }
    }

    /// <summary>White space, comments and the separators ';' and ','.</summary>
    private string ReadGap() {
      int start = _pos;
      while (_pos < _text.Length) {
        if (AtComment) SkipComment();
        else if (char.IsWhiteSpace(Current) || Current == ';' || Current == ',') _pos++;
        else break;
      }
      return _text.Substring(start, _pos - start);
    }

    private void SkipComment() {
      if (_text[_pos + 1] == '/') {
        while (_pos < _text.Length && Current != '\n') _pos++;
        return;
      }
      int end = _text.IndexOf("*/", _pos + 2, System.StringComparison.Ordinal);
      if (end < 0) throw Error("unterminated comment");
      _pos = end + 2;
    }

    private void SkipSpace() {
      while (_pos < _text.Length && (char.IsWhiteSpace(Current) || AtComment)) {
        if (AtComment) SkipComment();
        else _pos++;
      }
    }

    private OTNode ReadMember() {
      string name = "";
      if (Current != '{' && Current != '[') {
        int start = _pos;
        while (_pos < _text.Length && !char.IsWhiteSpace(Current) && "=:{}[];,\"&/".IndexOf(Current) < 0) _pos++;
        name = _text.Substring(start, _pos - start);
        if (name.Length == 0) throw Error($"a name expected, not '{Current}'");
      }

      int middleStart = _pos;
      var bases = new List<string>();
      SkipSpace();
      if (Current == '=') {
        _pos++;
        SkipSpace();
      }
      else if (Current == ':') {
        do {
          _pos++;
          SkipSpace();
          bases.Add(ReadUntil(",{[\n"));
          SkipSpace();
        } while (Current == ',');
        if (Current != '{' && Current != '[') throw Error($"'{{' or '[' expected after the bases of '{name}'");
      }
      else if (Current != '{' && Current != '[') {
        throw Error($"'=', ':', '{{' or '[' expected after '{name}'");
      }

      string middle = _text.Substring(middleStart, _pos - middleStart);
      var node = ReadValue(true);
      node.Name = name;
      node.Middle = middle;
      if (node is OTContainerNode container) container.BasePaths.AddRange(bases);
      return node;
    }

    /// <summary>A group, list, reference, quoted or bare value.</summary>
    private OTNode ReadValue(bool grouped) {
      if (Current == '{' || Current == '[') {
        OTContainerNode container = Current == '[' ? new OTListNode()
          : grouped ? new OTGroupedGroupNode() : new OTListedGroupNode();
        _pos++;
        container.Gaps.Clear();
        ReadBody(container, container.Close, container.Items, container.Gaps);
        return container;
      }
      if (Current == '&') return new OTReferenceNode { Raw = ReadUntil(";,}]\n") };

      OTFieldNode field = grouped ? new OTGroupedFieldNode() : new OTListedFieldNode();
      if (Current == '"') {
        int start = _pos++;
        while (_pos < _text.Length && Current != '"') _pos += Current == '\\' ? 2 : 1;
        if (_pos >= _text.Length) throw Error("unterminated string");
        _pos++;
        field.Raw = _text.Substring(start, _pos - start);
      }
      else {
        field.Raw = ReadUntil(";,}]\n");
        if (field.Raw.Length == 0) throw Error("a value expected");
      }
      return field;
    }

    /// <summary>Text up to one of the stop characters or a comment, trimmed.</summary>
    private string ReadUntil(string stops) {
      int start = _pos;
      while (_pos < _text.Length && stops.IndexOf(Current) < 0 && !AtComment) _pos++;
      while (_pos > start && char.IsWhiteSpace(_text[_pos - 1])) _pos--;
      return _text.Substring(start, _pos - start);
    }

    private SerializationException Error(string message) {
      int line = 1, column = 1;
      for (int i = 0; i < _pos && i < _text.Length; i++) {
        if (_text[i] == '\n') {
          line++;
          column = 1;
        }
        else column++;
      }
      return new SerializationException($"{_file ?? "ObjectText"}({line},{column}): {message}.");
    }

    /// <summary>True where a gap holds a line break, ';' or ',' outside its comments.</summary>
    internal static bool Separates(string gap) {
      var parser = new OTParser(gap, null);
      while (parser._pos < gap.Length) {
        if (parser.AtComment) parser.SkipComment();
        else if ("\n;,".IndexOf(gap[parser._pos++]) >= 0) return true;
      }
      return false;
    }

    internal static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    internal static string Unquote(string raw) {
      var sb = new StringBuilder();
      for (int i = 1; i < raw.Length - 1; i++) {
        char c = raw[i];
        if (c == '\\' && i + 1 < raw.Length - 1) {
          c = raw[++i];
          c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c;
        }
        sb.Append(c);
      }
      return sb.ToString();
    }
  }
}
