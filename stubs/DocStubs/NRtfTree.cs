// Stand-in for the NRtfTree library (Net.Sgoliver.NRtfTree): reads RTF text into a tree of
// groups, control words, control symbols and text, the members the document engine calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Net.Sgoliver.NRtfTree.Core
{
    public enum RtfNodeType { Root, Group, Keyword, Control, Text }

    public class RtfTreeNode
    {
        public RtfTreeNode(RtfNodeType type, string key = null, bool hasParameter = false, int parameter = 0)
        {
            NodeType = type;
            NodeKey = key;
            HasParameter = hasParameter;
            Parameter = parameter;
        }

        public RtfNodeType NodeType { get; }
        /// <summary>Control word without the backslash, control symbol, or the text itself.</summary>
        public string NodeKey { get; }
        public bool HasParameter { get; }
        public int Parameter { get; }
        public RtfTreeNode ParentNode { get; private set; }
        /// <summary>
        /// ChildNodes is a plain List here, so callers can index, count and change it as a list; in
        /// NRtfTree it is an RtfNodeCollection.
        /// </summary>
        public List<RtfTreeNode> ChildNodes { get; } = new List<RtfTreeNode>();

        public void AppendChild(RtfTreeNode node)
        {
            node.ParentNode = this;
            ChildNodes.Add(node);
        }

        public override string ToString() => NodeType + ":" + NodeKey + (HasParameter ? Parameter.ToString() : "");
    }

    public class RtfTree
    {
        public RtfTreeNode RootNode { get; private set; }

        public int LoadRtfText(string text)
        {
            return LoadRtfFromReader(new StringReader(text));
        }

        /// <summary>Parses the RTF; 0 when the braces balance, -1 otherwise.</summary>
        public int LoadRtfFromReader(TextReader reader)
        {
            RootNode = new RtfTreeNode(RtfNodeType.Root);
            var stack = new Stack<RtfTreeNode>();
            RtfTreeNode cur = RootNode;
            var text = new StringBuilder();
            int c;

            void Flush()
            {
                if (text.Length > 0)
                {
                    cur.AppendChild(new RtfTreeNode(RtfNodeType.Text, text.ToString()));
                    text.Clear();
                }
            }

            while ((c = reader.Read()) != -1)
            {
                char ch = (char)c;
                if (ch == '{')
                {
                    Flush();
                    var g = new RtfTreeNode(RtfNodeType.Group);
                    cur.AppendChild(g);
                    stack.Push(cur);
                    cur = g;
                }
                else if (ch == '}')
                {
                    Flush();
                    if (stack.Count == 0)
                        return -1;
                    cur = stack.Pop();
                }
                else if (ch == '\\')
                {
                    int n = reader.Peek();
                    if (n == -1)
                        break;
                    if (char.IsLetter((char)n))
                    {
                        Flush();
                        var word = new StringBuilder();
                        while (reader.Peek() != -1 && char.IsLetter((char)reader.Peek()))
                            word.Append((char)reader.Read());
                        var num = new StringBuilder();
                        if (reader.Peek() == '-')
                            num.Append((char)reader.Read());
                        while (reader.Peek() != -1 && char.IsDigit((char)reader.Peek()))
                            num.Append((char)reader.Read());
                        if (reader.Peek() == ' ')
                            reader.Read();
                        bool hasParam = num.Length > 0 && num.ToString() != "-";
                        cur.AppendChild(new RtfTreeNode(RtfNodeType.Keyword, word.ToString(), hasParam, hasParam ? int.Parse(num.ToString()) : 0));
                    }
                    else
                    {
                        char sym = (char)reader.Read();
                        if (sym == '\\' || sym == '{' || sym == '}')
                            text.Append(sym);
                        else if (sym == '\'')
                        {
                            Flush();
                            string hex = new string(new[] { (char)reader.Read(), (char)reader.Read() });
                            cur.AppendChild(new RtfTreeNode(RtfNodeType.Control, "'", true, Convert.ToInt32(hex, 16)));
                        }
                        else if (sym == '\r' || sym == '\n')
                        {
                            Flush();
                            cur.AppendChild(new RtfTreeNode(RtfNodeType.Keyword, "par"));
                        }
                        else
                        {
                            Flush();
                            cur.AppendChild(new RtfTreeNode(RtfNodeType.Control, sym.ToString()));
                        }
                    }
                }
                else if (ch != '\r' && ch != '\n')
                    text.Append(ch);
            }
            Flush();
            return stack.Count == 0 ? 0 : -1;
        }
    }
}
