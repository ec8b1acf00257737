/*
 * Extends the MySQL code-insight dialect for local storage and changes only how include entries
 * are expanded.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Quest.Toad.CodeInsight;
using Quest.Toad.MySQL;
using Quest.Toad.Map;


namespace Quest.Toad.LocalDB
{
	public class LocalDBLanguageDialect : MySQLLanguageDialect
	{
		public LocalDBLanguageDialect (XmlDocument doc) : base(doc)
		{
		}

        protected override List<IncludeInsight> ProcessInclude(IncludeInsight include)
        {
            // A column include named FUNCTION expands to itself plus, when analytics is licensed,
            // an ANALYTIC include derived from it. Every other include takes the MySQL path.
            if (include.Type == IncludeTypeEnum.Column && include.Name == "FUNCTION")
            {
                List<IncludeInsight> l = new List<IncludeInsight>();
                l.Add(include);
                if (MapValidation.AnalyticsLicensed)
                {
                    l.Add(new IncludeInsight(include, "ANALYTIC"));
                }
                
                return l;
            }

            return base.ProcessInclude(include);
        }
	}
}
