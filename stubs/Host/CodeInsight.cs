// Stand-in for the host program's code insight (Quest.Toad.CodeInsight): a dialect is built from a
// template document and keeps what its ProcessInclude returns for each include of the template.
using System;
using System.Collections.Generic;
using System.Xml;
using Quest.Toad.Db;
using Quest.Toad.Trl;

namespace Quest.Toad.CodeInsight
{
    public enum IncludeTypeEnum { INCLUDE, Column }

    public class IncludeInsight
    {
        public IncludeInsight(IncludeTypeEnum type, string name) { Type = type; Name = name; }
        public IncludeInsight(IncludeInsight include, string name) : this(include.Type, name) { }

        public IncludeTypeEnum Type { get; private set; }
        public string Name { get; private set; }
    }

    public class LanguageDialect
    {
        public LanguageDialect(XmlDocument doc)
        {
            Includes = new List<IncludeInsight>();
            foreach (XmlElement include in doc.SelectNodes("//Include"))
            {
                IncludeTypeEnum type = (IncludeTypeEnum)Enum.Parse(typeof(IncludeTypeEnum), include.GetAttribute("type"));
                Includes.AddRange(ProcessInclude(new IncludeInsight(type, include.GetAttribute("name"))));
            }
        }

        public List<IncludeInsight> Includes { get; private set; }

        protected virtual List<IncludeInsight> ProcessInclude(IncludeInsight include)
        {
            return new List<IncludeInsight> { include };
        }
    }

    /// <summary>A dialect for statements over several connections; names on a hub connection are unquoted.</summary>
    public class HeterogeneousLanguageDialect : LanguageDialect
    {
        public HeterogeneousLanguageDialect(XmlDocument doc) : base(doc) { }

        protected virtual bool IsHubConnection(IConnection connection) { return false; }
        protected virtual string UnquotedName(IConnection connection, string s) { return s; }
        protected TrlScheme QuotingScheme(IConnection connection) { return connection.Scheme; }

        public string ObjectName(IConnection connection, string name)
        {
            return IsHubConnection(connection) ? UnquotedName(connection, name) : name;
        }
    }
}
