/*
 * Adapts the heterogeneous language dialect to LocalDB connections. An INCLUDE named FUNCTION is
 * expanded, and gains an ANALYTIC companion when analytics is licensed. Only LocalDB connections
 * reporting heterogeneous capability count as hub connections. Names are unquoted through the
 * connection's quoting scheme, and other includes go to the base handling.
 */
using System.Collections.Generic;
using System.Xml;
using Quest.Toad.CodeInsight;
using Quest.Toad.Db;
using Quest.Toad.Map;

namespace Quest.Toad.LocalDB
{
	public class HeteroLocalDBLanguageDialect : HeterogeneousLanguageDialect
	{
		public HeteroLocalDBLanguageDialect(XmlDocument doc)
			: base(doc)
		{
		}

		protected override List<IncludeInsight> ProcessInclude(IncludeInsight include)
		{
			if (include.Type == IncludeTypeEnum.INCLUDE && include.Name == "FUNCTION")
			{
				List<IncludeInsight> includes = new List<IncludeInsight>();
				includes.Add(include);

				// The FUNCTION include stays first, so callers get one entry, or two with ANALYTIC
				// after it.
				if (MapValidation.AnalyticsLicensed)
				{
					includes.Add(new IncludeInsight(include, "ANALYTIC"));
				}

				return includes;
			}

			return base.ProcessInclude(include);
		}

		protected override bool IsHubConnection(IConnection connection)
		{
			// A null connection or a non-LocalDB one makes this cast null and yields false.
			LocalDBConnection localConnection = connection as LocalDBConnection;
			if (localConnection != null && localConnection.Capabilities.Heterogeneous)
			{
			    return true;
			}
		    return false;
		}

	    protected override string UnquotedName(IConnection connection, string s)
	    {
	        return QuotingScheme(connection).Unquote(connection, s, true);
	    }
	}
}
