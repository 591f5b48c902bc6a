// Stand-in for NVelocity, which NuGet does not serve here: only the members that ProductWeb's
// Common_Nvelocity.cs calls, and only the template language of ProductWeb's templates:
// $a.b.c and $!a.b.c references, #foreach($x in $ref) ... #end and #if(...) ... #else ... #end
// (#{else} and #{end} too) on a reference or a comparison (==, !=, <, <=, >, >=).
// Written from those callers, not from NVelocity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Commons.Collections
{
    public class ExtendedProperties : Dictionary<string, object>
    {
        public void AddProperty(string key, object value) { this[key] = value; }
    }
}

namespace NVelocity.App
{
    public class VelocityEngine
    {
        private string path = "";

        /// <summary>
        /// Only file.resource.loader.path is read here; NVelocity's VelocityEngine also applies the
        /// other configuration keys it is given, which this stub ignores.
        /// </summary>
        public void Init(Commons.Collections.ExtendedProperties props)
        {
            object value;
            if (props.TryGetValue("file.resource.loader.path", out value)) path = (string)value;
        }

        public Template GetTemplate(string name)
        {
            return new Template(File.ReadAllText(Path.Combine(path, name), Encoding.UTF8));
        }
    }
}

namespace NVelocity
{
    public class VelocityContext
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void Put(string key, object value) { Values[key] = value; }
    }

    public class Template
    {
        private const string Name = @"[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*";
        private const string Operand = "(\"[^\"]*\"|\\$!?" + Name + @"|-?[0-9.]+|true|false)";
        /// <summary>
        /// Only references, #foreach, #if, #else and #end are recognised. #set, #elseif, macros and
        /// ## comments, which NVelocity's template language has, are not matched and pass through
        /// as plain text.
        /// </summary>
        private static readonly Regex Token = new Regex(@"#\{?(else|end)\b\}?|#(foreach|if)\s*\((.*?)\)|\$(!?)(" + Name + ")");
        private static readonly Regex Each = new Regex(@"^\s*\$([A-Za-z_][A-Za-z0-9_]*)\s+in\s+\$!?(" + Name + @")\s*$");
        private static readonly Regex Test = new Regex(@"^\s*" + Operand + @"\s*(?:(==|!=|<=|>=|<|>)\s*" + Operand + @")?\s*$");

        private class Block
        {
            public string Kind, Arg;
            public List<object> Body = new List<object>(), Else = new List<object>();
        }

        private readonly List<object> root = new List<object>();

        internal Template(string text)
        {
            var open = new Stack<Tuple<Block, List<object>>>();
            var current = root;
            int at = 0;
            foreach (Match m in Token.Matches(text))
            {
                current.Add(text.Substring(at, m.Index - at));
                at = m.Index + m.Length;
                if (m.Groups[2].Success)
                {
                    var block = new Block { Kind = m.Groups[2].Value, Arg = m.Groups[3].Value };
                    current.Add(block);
                    open.Push(Tuple.Create(block, current));
                    current = block.Body;
                }
                else if (m.Groups[1].Value == "else") current = open.Peek().Item1.Else;
                else if (m.Groups[1].Value == "end") current = open.Pop().Item2;
                else current.Add(m);
            }
            current.Add(text.Substring(at));
        }

        public void Merge(VelocityContext context, TextWriter writer)
        {
            Render(root, context.Values, writer);
        }

        private static void Render(List<object> nodes, Dictionary<string, object> values, TextWriter writer)
        {
            foreach (var node in nodes)
            {
                var block = node as Block;
                var reference = node as Match;
                if (reference != null)
                {
                    var value = Resolve(reference.Groups[5].Value, values);
                    writer.Write(value ?? (reference.Groups[4].Value == "!" ? "" : reference.Value));
                }
                else if (block == null) writer.Write((string)node);
                else if (block.Kind == "if") Render(IsTrue(block.Arg, values) ? block.Body : block.Else, values, writer);
                else
                {
                    var each = Each.Match(block.Arg);
                    var items = Resolve(each.Groups[2].Value, values) as IEnumerable;
                    if (items == null) continue;
                    // Unlike NVelocity, no $velocityCount is put into the loop's values.
                    foreach (var item in items)
                    {
                        var inner = new Dictionary<string, object>(values);
                        inner[each.Groups[1].Value] = item;
                        Render(block.Body, inner, writer);
                    }
                }
            }
        }

        private static object Resolve(string path, Dictionary<string, object> values)
        {
            var names = path.Split('.');
            object value;
            values.TryGetValue(names[0], out value);
            for (int i = 1; i < names.Length && value != null; i++)
            {
                var property = value.GetType().GetProperty(names[i]);
                if (property != null) value = property.GetValue(value, null);
                else
                {
                    var indexer = value.GetType().GetProperty("Item", new[] { typeof(string) });
                    value = indexer == null ? null : indexer.GetValue(value, new object[] { names[i] });
                }
            }
            return value;
        }

        private static bool IsTrue(string condition, Dictionary<string, object> values)
        {
            var test = Test.Match(condition);
            var left = Value(test.Groups[1].Value, values);
            if (!test.Groups[2].Success) return left != null && !false.Equals(left);
            var right = Value(test.Groups[3].Value, values);
            var op = test.Groups[2].Value;
            if (left == null || right == null) return op == "==" ? left == right : op == "!=" && left != right;
            int order = IsNumber(left) && IsNumber(right)
                ? Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right))
                : string.CompareOrdinal(left.ToString(), right.ToString());
            switch (op)
            {
                case "==": return order == 0;
                case "!=": return order != 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                default: return order >= 0;
            }
        }

        private static object Value(string operand, Dictionary<string, object> values)
        {
            if (operand.StartsWith("\"")) return operand.Trim('"');
            if (operand.StartsWith("$")) return Resolve(operand.TrimStart('$', '!'), values);
            if (operand == "true" || operand == "false") return operand == "true";
            return decimal.Parse(operand, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool IsNumber(object value)
        {
            var code = Type.GetTypeCode(value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }
    }
}
