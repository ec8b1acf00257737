// Stand-in for the host program's explorer nodes (Quest.Toad.Trl): one path format
// "scheme://connection/type/schema/object/extra/...", schemes registered by name, and list nodes
// that run their Sql and build one child a row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Quest.FastData;
using Quest.Toad.CodeInsight;
using Quest.Toad.Db;

namespace Quest.Toad.Trl
{
    public interface ITrl
    {
        string Location { get; }
        string Name { get; }
        IConnection Connection { get; }
        TrlParser Parser { get; }
        bool PrimaryKey();
    }

    public interface ITrlList { TrlCollection GetTrls(); }

    public interface ITrlType
    {
        bool InSchema { get; }
        string ParentDescription { get; }
        string SubFolder { get; }
    }

    public interface ITrlImages
    {
        int ImageIndex { get; }
        int SelectedImageIndex { get; }
        int StateImageIndex { get; }
    }

    public interface ITrlExtraColumnsAvailable { List<TrlExtraColumn> ExtraColumnsAvailable { get; } }

    public class TrlExtraColumn
    {
        public TrlExtraColumn(string caption, string column) { Caption = caption; Column = column; }
        public string Caption { get; private set; }
        public string Column { get; private set; }
    }

    public class SimpleExtraColumn : TrlExtraColumn
    {
        public SimpleExtraColumn(string caption, string column, bool visible) : base(caption, column) { }
    }

    public class TrlCollection : List<ITrl> { }

    public class TrlParser
    {
        public TrlParser(ITrl trl) : this(trl.Location) { }

        public TrlParser(string trl)
        {
            int start = trl.IndexOf("://", StringComparison.Ordinal);
            Scheme = trl.Substring(0, start);
            string[] parts = trl.Substring(start + 3).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Connection = parts[0];
            Type = parts.Length > 1 ? parts[1] : null;
            Schema = parts.Length > 2 ? parts[2] : null;
            DatabaseObject = parts.Length > 3 ? parts[3] : null;
            Extra = parts.Length > 4 ? parts.Skip(4).ToArray() : null;
        }

        public string Scheme { get; set; }
        public string Connection { get; set; }
        public string Type { get; set; }
        public string Schema { get; set; }
        public string DatabaseObject { get; set; }
        public string[] Extra { get; set; }

        public string Trl
        {
            get
            {
                IEnumerable<string> parts = new[] { Connection, Type, Schema, DatabaseObject }.Concat(Extra ?? new string[0]).TakeWhile(p => p != null);
                return Scheme + "://" + string.Join("/", parts.Select(Encode)) + (Type == null ? "/" : "");
            }
        }

        public static string Encode(object part) { return part.ToString().Replace("%", "%25").Replace("/", "%2F"); }
        public static string GetScheme(ITrl trl) { return new TrlParser(trl).Scheme; }
    }

    public interface ITrlScheme
    {
        bool NeedsQuoteInSql(IConnection connection, string name);
        string Quote(IConnection connection, string name, bool force);
        string GetObjectName(ITrl trl, ITrlScheme quotingSchema);
    }

    /// <summary>Plain scheme: ANSI quotes, nodes by name; the host's schemes are registered by name.</summary>
    public class TrlScheme : ITrlScheme
    {
        private static readonly Dictionary<string, TrlScheme> schemes = new Dictionary<string, TrlScheme>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string name, TrlScheme scheme)
        {
            scheme.Name = name;
            lock (schemes)
                schemes[name] = scheme;
        }

        public static TrlScheme SchemeHandler(string name)
        {
            lock (schemes)
                return schemes[name];
        }

        public static string ObjectName(ITrl trl)
        {
            TrlScheme scheme = SchemeHandler(TrlParser.GetScheme(trl));
            return scheme.GetObjectName(trl, scheme);
        }

        public static string ObjectNameUnquoted(ITrl trl)
        {
            TrlParser parser = trl.Parser;
            return parser.Schema == null ? parser.DatabaseObject : parser.Schema + "." + parser.DatabaseObject;
        }

        public string Name { get; private set; }
        protected virtual char QuoteCharacter { get { return '"'; } }
        public virtual bool IsHeterogeneous { get { return false; } }
        public virtual ITrl ImplementTrl(string trl, IConnection conn) { return null; }
        public virtual LanguageDialect CodeInsight(IConnection conn) { return null; }

        public virtual bool NeedsQuoteInSql(IConnection connection, string name)
        {
            return !Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_$]*$");
        }

        public virtual string Quote(IConnection connection, string name, bool force)
        {
            if (!force && !NeedsQuoteInSql(connection, name))
                return name;
            string quote = QuoteCharacter.ToString();
            return quote + name.Replace(quote, quote + quote) + quote;
        }

        public virtual string Unquote(IConnection connection, string name, bool force)
        {
            string quote = QuoteCharacter.ToString();
            if (name.Length < 2 || !name.StartsWith(quote) || !name.EndsWith(quote))
                return name;
            return name.Substring(1, name.Length - 2).Replace(quote + quote, quote);
        }

        public virtual string GetObjectName(ITrl trl, ITrlScheme quotingSchema) { return PlainObjectName(trl, quotingSchema); }

        /// <summary>Schema and object, each quoted where the quoting scheme needs it.</summary>
        internal static string PlainObjectName(ITrl trl, ITrlScheme quotingSchema)
        {
            TrlParser parser = trl.Parser;
            return string.Join(".", new[] { parser.Schema, parser.DatabaseObject }.Where(p => p != null)
                .Select(p => quotingSchema.NeedsQuoteInSql(trl.Connection, p) ? quotingSchema.Quote(trl.Connection, p, true) : p));
        }
    }

    public class BaseTrl : ITrl
    {
        public BaseTrl(string trl, IConnection conn)
        {
            Location = trl;
            Connection = conn;
        }

        public string Location { get; private set; }
        public IConnection Connection { get; private set; }
        public TrlParser Parser { get { return new TrlParser(Location); } }
        public virtual bool PrimaryKey() { return false; }

        public virtual string Name
        {
            get { return Uri.UnescapeDataString(Location.TrimEnd('/').Split('/').Last()); }
        }
    }

    public class ColumnTrl : BaseTrl
    {
        private readonly bool primaryKey;

        public ColumnTrl(string trl, IConnection conn, bool primaryKey) : base(trl, conn) { this.primaryKey = primaryKey; }

        public override bool PrimaryKey() { return primaryKey; }
    }

    public class BaseTableTrl : BaseTrl, ITrlImages
    {
        private readonly string comment;

        public BaseTableTrl(int typeIndex, string trl, string comment, IConnection conn) : base(trl, conn)
        {
            ImageIndex = typeIndex;
            this.comment = comment;
        }

        public BaseTableTrl(string trl, IConnection conn) : this(-1, trl, null, conn) { }

        public virtual string Description { get { return comment; } }
        public virtual bool InSchema { get { return true; } }
        public int ImageIndex { get; private set; }
        public int SelectedImageIndex { get { return ImageIndex; } }
        public int StateImageIndex { get { return -1; } }

        public virtual string GetDropSql(object options) { return "DROP TABLE " + TrlScheme.ObjectName(this); }

        /// <summary>A node for a table that this one refers to.</summary>
        protected virtual ITrl OtherTableTrl(string refLocation) { return new BaseTableTrl(refLocation, Connection); }
    }

    /// <summary>A list node: runs its Sql ({{...}} markers dropped) and builds a child a row, skipping nulls.</summary>
    public abstract class FilteredSqlTrl : BaseTrl, ITrlList
    {
        protected FilteredSqlTrl(string trl, IConnection connection) : base(trl, connection) { }

        public Sql Sql { get; set; }
        protected virtual object[] SqlParameters { get { return new object[0]; } }
        protected virtual object EncapsulateData(object data) { return data; }
        protected abstract ITrl CreateTrl(FastRow row);

        public TrlCollection GetTrls()
        {
            Connection connection = (Connection)Connection;
            string sql = Regex.Replace(Sql.String(connection), @"\{\{.*?\}\}", "");
            TrlCollection trls = new TrlCollection();
            foreach (FastRow row in (IEnumerable)EncapsulateData(connection.Fill(sql, SqlParameters)[0]))
            {
                ITrl trl = CreateTrl(row);
                if (trl != null)
                    trls.Add(trl);
            }
            return trls;
        }
    }

    public static class DataTabShowTrl
    {
        /// <summary>The rows of a table or view; rows 0 reads them all.</summary>
        public static FastTable FetchObjectdata(ITrl trl, int rows)
        {
            return ((Connection)trl.Connection).Fill("SELECT * FROM " + TrlScheme.ObjectName(trl))[0];
        }
    }
}
