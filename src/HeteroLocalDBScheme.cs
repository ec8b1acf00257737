/*
 * Builds object names for a heterogeneous local-storage scheme. It prefixes the connection's name,
 * quoted when the quoting scheme asks for it, to the name produced by the scheme the TRL itself
 * resolves to. IsHeterogeneous reports true. CodeInsight loads a dialect from the default insight
 * template on first call and reuses it for that instance.
 */
using System.Text;
using Quest.Toad.Trl;
using Quest.Toad.Db;
using System.Xml;
using System.IO;
using Quest.Toad.Util;
using Quest.Toad.CodeInsight;


namespace Quest.Toad.LocalDB
{
    public class HeteroLocalDBScheme : LocalDBScheme
    {
        public override string GetObjectName(ITrl trl, ITrlScheme quotingSchema)
        {
            string schema = trl.Connection.ConnectOptions.Name;
            
            StringBuilder retVal = new StringBuilder();
            if (quotingSchema.NeedsQuoteInSql(trl.Connection, schema))
            {
                retVal.Append(quotingSchema.Quote(trl.Connection, schema, true));
            }
            else
            {
                retVal.Append(schema);
            }
            retVal.Append(".");

            // The TRL's own scheme is resolved here. When it is this same class, calling its
            // GetObjectName would land back in this method again, so the base implementation is
            // used instead.
            ITrlScheme myscheme = TrlScheme.SchemeHandler(TrlParser.GetScheme(trl));
            if (myscheme.GetType() == GetType()) // is the same as this one
            {
                retVal.Append(base.GetObjectName(trl, quotingSchema));
            }
            else
            {
                retVal.Append(myscheme.GetObjectName(trl, quotingSchema));
            }
            return retVal.ToString();
        }

        public override bool IsHeterogeneous
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Cached dialect, built on the first CodeInsight call; the connection argument plays no
        /// part in building it.
        /// </summary>
        private LanguageDialect codeInsight;
        public override LanguageDialect CodeInsight(IConnection conn)
        {
            if (codeInsight == null)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(Global.ApplicationDirectory, @"Templates\Insight\Default.xml"));
                codeInsight = new HeteroLocalDBLanguageDialect(doc);
            }

            return codeInsight;
        }
    }
}
