// Stand-in for the host program's SQL parser (Quest.QP5, Quest.Toad.Parser) and query analyser
// (Quest.Toad.QueryBuilder): a plain splitter and a plain analyser of qualified table names.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Quest.QP5;
using Quest.Toad.Db;
using Quest.Toad.Parser;

namespace Quest.QP5
{
    public enum MinMax { MinPositiveAll }
    public enum Language { MySQL, MySqlQueryExtensions }
    public enum LanguageExtensions { DataExtensions }
    public enum ParseInfoVersion { No40 }

    /// <summary>Parser settings; every language is split the same plain way.</summary>
    public class Shell
    {
        public static void Init(MinMax limits) { }

        public Shell(Language language) { }

        public string ParameterPrefix { get; set; }
        public string UserBatchRegexp { get; set; }
        public void SetLanguageExtensions(LanguageExtensions extensions) { }
        public void SetParseInfoVersion(ParseInfoVersion version) { }
    }
}

namespace Quest.Toad.Parser
{
    public enum ChunkTypes { Select, Insert, Update, Delete, Comment, UserBatch, Other }

    public interface IParserChunk
    {
        string Text { get; }
        ChunkTypes ChunkType { get; }
        List<string> Parameters { get; }
    }

    public interface IParser { IEnumerable<IParserChunk> Chunks(string text); }

    public class ParserChunk : IParserChunk
    {
        public ParserChunk(string text, ChunkTypes type, List<string> parameters)
        {
            Text = text;
            ChunkType = type;
            Parameters = parameters;
        }

        public string Text { get; private set; }
        public ChunkTypes ChunkType { get; private set; }
        public List<string> Parameters { get; private set; }
    }

    /// <summary>
    /// Splits at ';' outside quotes and comments. A block comment that starts a chunk is a Comment
    /// chunk of its own, and so is a line that matches the user batch pattern; any other chunk takes
    /// its type from its first word. Parameters are names after the prefix outside quotes and comments.
    /// </summary>
    public class ParserShell : IParser
    {
        private readonly Shell shell;

        public ParserShell(Shell shell) { this.shell = shell; }

        public IEnumerable<IParserChunk> Chunks(string text)
        {
            List<IParserChunk> chunks = new List<IParserChunk>();
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ';'))
                    i++;
                if (i >= text.Length)
                    break;
                int endOfLine = text.IndexOf('\n', i);
                string line = text.Substring(i, (endOfLine < 0 ? text.Length : endOfLine) - i);
                if (shell.UserBatchRegexp != null && Regex.IsMatch(line.TrimEnd('\r'), shell.UserBatchRegexp))
                {
                    chunks.Add(new ParserChunk(line.Trim(), ChunkTypes.UserBatch, new List<string>()));
                    i += line.Length;
                    continue;
                }
                if (string.CompareOrdinal(text, i, "/*", 0, 2) == 0)
                {
                    int end = text.IndexOf("*/", i + 2);
                    end = end < 0 ? text.Length : end + 2;
                    chunks.Add(new ParserChunk(text.Substring(i, end - i), ChunkTypes.Comment, new List<string>()));
                    i = end;
                    continue;
                }
                StringBuilder code = new StringBuilder();
                List<string> parameters = new List<string>();
                int start = i;
                while (i < text.Length && text[i] != ';')
                {
                    int next = Skip(text, i);
                    if (next > i)
                    {
                        code.Append(' ');
                        i = next;
                        continue;
                    }
                    Match parameter = Regex.Match(text.Substring(i), "^" + Regex.Escape(shell.ParameterPrefix ?? ":") + @"(\w+)");
                    if (parameter.Success && (i == 0 || !char.IsLetterOrDigit(text[i - 1]) && text[i - 1] != ':'))
                        parameters.Add(parameter.Groups[1].Value);
                    code.Append(text[i++]);
                }
                chunks.Add(new ParserChunk(text.Substring(start, i - start).Trim(), TypeOf(code.ToString()), parameters));
            }
            return chunks;
        }

        /// <summary>The end of a quoted text or comment starting at i, or i itself.</summary>
        private static int Skip(string text, int i)
        {
            char c = text[i];
            if (c == '\'' || c == '"' || c == '`')
            {
                int end = i + 1;
                while (end < text.Length)
                {
                    if (text[end] == '\\' && c != '`')
                        end += 2;
                    else if (text[end] != c)
                        end++;
                    else if (end + 1 < text.Length && text[end + 1] == c)
                        end += 2;
                    else
                        break;
                }
                return System.Math.Min(end + 1, text.Length);
            }
            if (c == '#' || c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                int end = text.IndexOf('\n', i);
                return end < 0 ? text.Length : end;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2);
                return end < 0 ? text.Length : end + 2;
            }
            return i;
        }

        private static ChunkTypes TypeOf(string code)
        {
            switch (Regex.Match(code, @"\w+").Value.ToUpperInvariant())
            {
                case "SELECT": case "WITH": return ChunkTypes.Select;
                case "INSERT": case "REPLACE": return ChunkTypes.Insert;
                case "UPDATE": return ChunkTypes.Update;
                case "DELETE": return ChunkTypes.Delete;
                default: return ChunkTypes.Other;
            }
        }
    }
}

namespace Quest.Toad.QueryBuilder
{
    public class TableName
    {
        public string[] Parts { get; internal set; }
        public string Qualifier { get { return Parts.Length > 1 ? string.Join(".", Parts.Take(Parts.Length - 1)) : null; } }
        public string Name { get { return Parts.Last(); } }
        public string Alias { get; internal set; }
        internal int Index;
        internal int Length;
    }

    /// <summary>Finds the table names after FROM and JOIN, and each further table of a comma-separated list, with their aliases.</summary>
    public class QueryAnalyzer
    {
        private const string Identifier = @"(?:`[^`]+`|[\w$]+)";
        private const string Keywords = "WHERE|JOIN|ON|USING|GROUP|ORDER|LIMIT|LEFT|RIGHT|INNER|OUTER|CROSS|NATURAL|STRAIGHT_JOIN|UNION|HAVING|WINDOW|FOR|INTO|SET";
        private const string Table = @"(" + Identifier + @"(?:\s*\.\s*" + Identifier + @")*)(?:\s+(?:AS\s+)?(?!(?:" + Keywords + @")\b)(" + Identifier + "))?";
        private static readonly Regex tables = new Regex(@"\b(?:FROM|JOIN)\s+" + Table, RegexOptions.IgnoreCase);
        private static readonly Regex listed = new Regex(@"\G\s*,\s*" + Table, RegexOptions.IgnoreCase);

        public QueryAnalyzer(Connection connection) { }

        public List<TableName> GetUnresolvedTables(IParserChunk chunk) { return Find(chunk.Text); }

        public static List<TableName> Find(string sql)
        {
            List<TableName> names = new List<TableName>();
            foreach (Match first in tables.Matches(sql))
            {
                for (Match m = first; m.Success; m = listed.Match(sql, m.Index + m.Length))
                {
                    string alias = m.Groups[2].Success ? m.Groups[2].Value.Trim('`') : null;
                    string[] parts = Regex.Matches(m.Groups[1].Value, Identifier).Cast<Match>().Select(p => p.Value.Trim('`')).ToArray();
                    names.Add(new TableName { Parts = parts, Alias = alias, Index = m.Groups[1].Index, Length = m.Groups[1].Length });
                }
            }
            return names;
        }
    }
}
