// Part of the core STAND-IN (see Program.cs): reads the subset of the core's YAML profile that
// the stand-in serves — top-level scalars, the tun block, proxies, proxy-groups, listeners and
// rules, in block or flow style.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CoreStandIn
{
    internal sealed class Entry
    {
        internal string Name, Type;
        internal List<string> Members = new List<string>();
        internal Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.Ordinal);

        internal string Get(string key, string fallback)
        {
            object value;
            return Fields.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }
    }

    internal sealed class Profile
    {
        internal Dictionary<string, string> Top = new Dictionary<string, string>(StringComparer.Ordinal);
        internal Dictionary<string, object> Tun = new Dictionary<string, object>(StringComparer.Ordinal);
        internal List<Entry> Proxies = new List<Entry>();
        internal List<Entry> Groups = new List<Entry>();
        internal List<Entry> Listeners = new List<Entry>();
        internal List<string> Rules = new List<string>();

        internal string Get(string key, string fallback)
        {
            string value;
            return Top.TryGetValue(key, out value) && value != "" ? value : fallback;
        }

        internal Entry Group(string name) { return Groups.FirstOrDefault(g => g.Name == name); }

        internal static Profile Parse(string text)
        {
            var profile = new Profile();
            var lines = text.Replace("\r\n", "\n").Split('\n').Select(StripComment).Where(l => l.Trim() != "").ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                var top = Regex.Match(lines[i], @"^([A-Za-z0-9_.-]+)\s*:\s*(.*)$");
                if (!top.Success)
                {
                    if (Indent(lines[i]) == 0 && !lines[i].StartsWith("-")) throw new FormatException("line " + (i + 1) + ": not a key: " + lines[i].Trim());
                    continue;
                }
                var body = new List<string>();
                while (i + 1 < lines.Count && (Indent(lines[i + 1]) > 0 || lines[i + 1].StartsWith("-"))) body.Add(lines[++i]);
                string key = top.Groups[1].Value, value = Unquote(top.Groups[2].Value);
                // Every scalar is kept as a string, so a number or true/false arrives as text,
                // whereas YAML would resolve it to an integer or boolean.
                if (body.Count == 0 && !value.StartsWith("[") && !value.StartsWith("{")) profile.Top[key] = value;
                else if (key == "tun") profile.Tun = Block(body);
                else if (key == "proxies") profile.Proxies = Items(body).Select(ToEntry).ToList();
                else if (key == "proxy-groups") profile.Groups = Items(body).Select(ToEntry).ToList();
                else if (key == "listeners") profile.Listeners = Items(body).Select(ToEntry).ToList();
                else if (key == "rules") profile.Rules = Items(body).Select(item => item as string).Where(r => !string.IsNullOrEmpty(r)).ToList();
            }
            var names = new HashSet<string>(profile.Proxies.Select(p => p.Name).Concat(profile.Groups.Select(g => g.Name)).Concat(new[] { "DIRECT", "REJECT", "GLOBAL" }));
            foreach (var entry in profile.Proxies.Concat(profile.Groups))
                if (string.IsNullOrEmpty(entry.Name)) throw new FormatException("proxy without a name");
            foreach (var group in profile.Groups)
                foreach (var member in group.Members)
                    if (!names.Contains(member)) throw new FormatException("proxy group " + group.Name + ": '" + member + "' not found");
            return profile;
        }

        private static Entry ToEntry(object item)
        {
            var fields = item as Dictionary<string, object>;
            if (fields == null) throw new FormatException("expected a mapping, got: " + item);
            var entry = new Entry { Fields = fields, Name = fields.ContainsKey("name") ? fields["name"] as string : null, Type = fields.ContainsKey("type") ? fields["type"] as string : "" };
            object members;
            if (fields.TryGetValue("proxies", out members) && members is List<object>) entry.Members = ((List<object>)members).Select(m => m as string).Where(m => m != null).ToList();
            return entry;
        }

        /// <summary>The items of a block list: scalars, flow maps, or block maps.</summary>
        private static List<object> Items(List<string> body)
        {
            var items = new List<object>();
            if (body.Count == 0) return items;
            int indent = Indent(body[0]);
            for (int i = 0; i < body.Count; i++)
            {
                string line = body[i].Trim();
                if (Indent(body[i]) != indent || !line.StartsWith("-")) continue;
                string first = line.Substring(1).Trim();
                var rest = new List<string>();
                while (i + 1 < body.Count && Indent(body[i + 1]) > indent) rest.Add(body[++i]);
                if (first.StartsWith("{")) items.Add(Flow(first));
                else if (Regex.IsMatch(first, @"^[^'""\[{][^:]*:(\s|$)"))
                {
                    rest.Insert(0, new string(' ', indent + 2) + first);
                    items.Add(Block(rest));
                }
                else items.Add(Unquote(first));
            }
            return items;
        }

        private static Dictionary<string, object> Block(List<string> body)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            if (body.Count == 0) return map;
            int indent = Indent(body[0]);
            for (int i = 0; i < body.Count; i++)
            {
                if (Indent(body[i]) != indent) continue;
                var pair = Regex.Match(body[i].Trim(), @"^([^:]+?)\s*:\s*(.*)$");
                if (!pair.Success) throw new FormatException("not a key: " + body[i].Trim());
                var nested = new List<string>();
                while (i + 1 < body.Count && (Indent(body[i + 1]) > indent || (Indent(body[i + 1]) == indent && body[i + 1].Trim().StartsWith("-")))) nested.Add(body[++i]);
                // A block scalar indicator such as | or > is stored as that literal text and its
                // indented lines are dropped, whereas YAML reads them as a multi-line string.
                string key = Unquote(pair.Groups[1].Value), value = pair.Groups[2].Value.Trim();
                if (value.StartsWith("[")) map[key] = FlowList(value);
                else if (value.StartsWith("{")) map[key] = Flow(value);
                else if (value != "" || nested.Count == 0) map[key] = Unquote(value);
                else if (nested[0].Trim().StartsWith("-")) map[key] = Items(nested);
                else map[key] = Block(nested);
            }
            return map;
        }

        private static Dictionary<string, object> Flow(string text)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            text = text.Trim();
            if (!text.EndsWith("}")) throw new FormatException("unclosed mapping: " + text);
            foreach (var part in SplitTop(text.Substring(1, text.Length - 2)))
            {
                int colon = ColonAt(part);
                if (colon < 0) throw new FormatException("not a key: " + part);
                string key = Unquote(part.Substring(0, colon)), value = part.Substring(colon + 1).Trim();
                map[key] = value.StartsWith("[") ? (object)FlowList(value) : value.StartsWith("{") ? Flow(value) : Unquote(value);
            }
            return map;
        }

        private static List<object> FlowList(string text)
        {
            text = text.Trim();
            if (!text.EndsWith("]")) throw new FormatException("unclosed list: " + text);
            // Each flow-list item is only unquoted, so a nested mapping or list inside the
            // brackets stays raw text instead of becoming a YAML collection.
            return SplitTop(text.Substring(1, text.Length - 2)).Select(p => (object)Unquote(p)).ToList();
        }

        private static List<string> SplitTop(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') depth--;
                else if (c == ',' && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(text.Substring(start));
            return parts.Select(p => p.Trim()).Where(p => p != "").ToList();
        }

        private static int ColonAt(string part)
        {
            char quote = '\0';
            for (int i = 0; i < part.Length; i++)
            {
                char c = part[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == ':' && (i + 1 == part.Length || part[i + 1] == ' ')) return i;
            }
            return -1;
        }

        /// <summary>
        /// A # opens a comment only at the start of the line or after a space, whereas YAML also
        /// accepts a tab before it.
        /// </summary>
        private static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (c == '#' && (i == 0 || line[i - 1] == ' ')) return line.Substring(0, i).TrimEnd();
            }
            return line.TrimEnd();
        }

        private static int Indent(string line) { return line.Length - line.TrimStart(' ').Length; }

        /// <summary>
        /// Only the outer quotes are removed: backslash escapes in double quotes and doubled single
        /// quotes stay as written, whereas YAML decodes both.
        /// </summary>
        private static string Unquote(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0]) return value.Substring(1, value.Length - 2);
            return value;
        }
    }
}
