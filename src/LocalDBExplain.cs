/*
 * Runs an explain statement through a connection, gathers the result tables into a DataSet, and
 * turns the first table into a nested ExplainPlan XML document of PlanElement nodes. Explain must
 * run before ConvertToXML, which reads the connection, the dataset and the rewrite flag that
 * Explain stores. The finished XML is cached in PlanAsXml, which Explain clears on each run.
 * Failures in either step are caught and reported as a one-element error XML instead of being
 * thrown. Two static XML texts describing plan columns and metadata are read from the plugin
 * folder on first use and then kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Xml;
using System.Text;
using System.IO;
using Quest.Toad.LocalStorage;
using Quest.Toad.QueryBuilder;
using Quest.Toad.UI;
using Quest.Toad.Util;
using Quest.Toad.Db;
using Quest.Toad.CodeInsight;
using Quest.Toad.Parser;
using Quest.Toad.LocalDB.Mapping;
using Quest.Toad.MySQL;

namespace Quest.Toad.LocalDB
{
    public sealed class LocalDBExplain
    {
        DataSet dataset;
        XmlDocument xmlDocument;
        XmlDocument explainDocument;
        /// <summary>
        /// Set by Explain and read by ConvertToXML to decide which connection does parsing and name
        /// resolution.
        /// </summary>
        Quest.Toad.Db.Connection connection = null;
        /// <summary>
        /// True when the text passed to Explain began with the rewrite marker; ConvertToXML then
        /// labels root rows as optimization candidates.
        /// </summary>
        bool xqueryNeedsRewrite = false;
        string sqlText = "";
        /// <summary>
        /// Cached XML result, where an empty string means not built yet. That is why Explain clears
        /// it and why ConvertToXML returns it early once it is set.
        /// </summary>
        private string PlanAsXml = "";

        public string Sql
        {
            get
            {
                return sqlText;
            }
            set
            {
                sqlText = value;
            }
        }
        /// <summary>
        /// Static caches where an empty string means not loaded, so an empty file on disk would be
        /// read again on every access.
        /// </summary>
        private static string columnsdefStr = "";
        private static string metadataStr = "";
        public static string ExplainPlanMetaData
        {
            get
            {
                return LoadMetaDataFile();
            }

        }

        public static string ExplainPlanColDefs
        {
            get
            {
                return LoadPlanColDefFile();
            }
        }

        /// <summary>
        /// Sql and sql both read and write sqlText, so a value set through one name is seen through
        /// the other.
        /// </summary>
        public string sql
        {
            set
            {
                sqlText = value;
            }
            get
            {
                return sqlText;
            }
        }
        public LocalDBExplain()
        {
        }

        /// <summary>
        /// First table of the last Explain result, or null when no dataset was filled or it holds
        /// no tables.
        /// </summary>
        public DataTable RawDataTable
        {
            get
            {
                if (dataset == null)
                {
                    return null;
                }
                if (dataset.Tables.Count == 0)
                {
                    return null;
                }
                return dataset.Tables[0];
            }
        }
        public string DataSetAsExplainXML
        {
            get
            {
                return ConvertToXML();
            }
        }

        /// <summary>
        /// Runs "explain " followed by the statement through an explain-plan adapter with the given
        /// parameters and copies each returned table into a fresh DataSet. The currentSchema
        /// argument is not used. Any exception is caught and stored as error XML through
        /// FormatError.
        /// </summary>
        public void Explain(Quest.Toad.Db.Connection conn, string text, string currentSchema, object[] parameters)
        {
            try
            {
                PlanAsXml = string.Empty;
                connection = conn;
                LocalDBConnection ldbconn = connection as LocalDBConnection;
                xqueryNeedsRewrite = text.StartsWith("/*NEEDS REWRITE*/");
                if (xqueryNeedsRewrite)
                {
                    text = text.Replace("/*NEEDS REWRITE*/", string.Empty);
                }
                ToadDataAdapter adapter = connection.Adapter(Quest.Toad.Db.ConnectionType.ExplainPlan, "explain " + text, parameters);
                dataset = new DataSet("Explain Plan");
                foreach (Quest.FastData.FastTable table in adapter.Fill())
                {
                    // For local connections that need hashed translation, each row's query column
                    // goes through RemoveHashes before the table is converted, so ConvertToXML
                    // works on that text.
                    if (table.Columns.Contains("query") && ldbconn != null && ldbconn.NeedsHashedTranslation())
                    {
                        foreach (Quest.FastData.FastRow row in table)
                        {
                            row["query"] = ldbconn.RemoveHashes(row["query"].ToString());
                        }
                    }
                    dataset.Tables.Add(table.GetDataTable(adapter.Connection));
                }
                // Only reached when every table was filled and converted; the stored text excludes
                // the marker.
                sqlText = text;
            }
            catch (Exception ex)
            {
                FormatError(ex.Message);
            }
        }


        /// <summary>
        /// Joins the lines of the column-definition file with no separator between them and throws
        /// when the file is missing; once filled, later calls return the cached text.
        /// </summary>
        private static string LoadPlanColDefFile()
        {
            if (columnsdefStr.Length > 0)
            {
                return columnsdefStr;
            }

            string sPlanColDefFile = Global.ApplicationDirectory + "\\Plugins\\LocalDB\\coldefsLocalDB.xml";
            if (File.Exists(sPlanColDefFile))
            {
                string sLine;
                using (StreamReader strRead = new StreamReader(sPlanColDefFile))
                {
                    while ((sLine = strRead.ReadLine()) != null)
                    {
                        columnsdefStr += sLine;
                    }
                }
            }
            else
            {
                throw new Quest.Toad.Exceptions.BaseException(Global.GetString(typeof(LocalDBExplain), "File {0} not found.", sPlanColDefFile));
            }
            return columnsdefStr;
        }

        /// <summary>
        /// Same load-once pattern as the column definitions, for the metadata file.
        /// </summary>
        private static string LoadMetaDataFile()
        {
            if (metadataStr.Length > 0)
            {
                return metadataStr;
            }

            string sColDefFile = Global.ApplicationDirectory + "\\Plugins\\LocalDB\\LocalDBExplainMetadata.xml";
            if (File.Exists(sColDefFile))
            {
                string sLine;
                using (StreamReader strRead = new StreamReader(sColDefFile))
                {
                    while ((sLine = strRead.ReadLine()) != null)
                    {
                        metadataStr += sLine;
                    }
                }
            }
            else
            {
                throw new Quest.Toad.Exceptions.BaseException(Global.GetString(typeof(LocalDBExplain), "File {0} not found.", sColDefFile));
            }

            return metadataStr;
        }


        /// <summary>
        /// Replaces the plan XML with an ExplainPlan root holding one PlanElement whose StatementId
        /// is 1 and whose error_h attribute carries the message. ConvertToXML returns this while it
        /// stays cached.
        /// </summary>
        private void FormatError(string msg)
        {
            xmlDocument = new XmlDocument();
            XmlElement rootElement = xmlDocument.CreateElement("ExplainPlan");
            xmlDocument.AppendChild(rootElement);

            XmlElement childElement = xmlDocument.CreateElement("PlanElement");
            childElement.SetAttribute("StatementId", "1");
            childElement.SetAttribute("error_h", msg);
            rootElement.AppendChild(childElement);

            PlanAsXml = xmlDocument.OuterXml;
        }

        /// <summary>
        /// Makes one PlanElement per row of the first table, with id, pid, operation and query
        /// attributes, and nests each under the element whose id equals its pid. A row's query is
        /// cut to start at its first "select". Unresolved table names in its first parsed chunk are
        /// then replaced with names resolved through the cross-query mapping.
        /// </summary>
        public string ConvertToXML()
        {
            try
            {
                if (PlanAsXml.Length > 0) return PlanAsXml;

                Quest.Toad.Db.Connection tempConn = null;

                // For heterogeneous connections, parsing and hash resolution go through the local
                // storage provider's connection rather than the explained one.
                if (connection.Capabilities.Heterogeneous)
                {
                    tempConn = LocalStorage.LocalStorage.Provider.Connection as Quest.Toad.Db.Connection;
                }
                else
                {
                    tempConn = connection;
                }
                HUBCrossQueryMapping crossqueryMapping = new HUBCrossQueryMapping(tempConn);
                QueryAnalyzer analyzer = new QueryAnalyzer(tempConn);

                explainDocument = new XmlDocument();
                XmlElement rootElement = explainDocument.CreateElement("ExplainPlan");
                explainDocument.AppendChild(rootElement);

                if (dataset != null)
                {
                    // Only the first result table becomes plan elements.
                    DataTable table = dataset.Tables[0];
                    string szId = string.Empty;
                    string sOperation;
                    int columnIndex;

                    string parentQuery = "";
                    foreach (DataRow row in table.Rows)
                    {
                        XmlElement childElement = explainDocument.CreateElement("PlanElement");

                        // Without an id column every element gets id "1", and without a parent
                        // column the first row gets an empty pid and the others pid "1", so all
                        // rows hang under the first.
                        columnIndex = table.Columns.IndexOf("id");
                        if (columnIndex != -1)
                        {
                            szId = row.ItemArray[columnIndex].ToString();
                            childElement.SetAttribute("id", szId);
                        }
                        else
                        {
                            childElement.SetAttribute("id", "1");
                        }

                        columnIndex = table.Columns.IndexOf("parent");
                        if (columnIndex != -1)
                        {
                            szId = row.ItemArray[columnIndex].ToString();
                            childElement.SetAttribute("pid", szId);
                        }
                        else
                        {
                            szId = table.Rows.IndexOf(row) == 0 ? string.Empty : "1";
                            childElement.SetAttribute("pid", szId);
                        }

                        columnIndex = table.Columns.IndexOf("operation");
                        sOperation = "";
                        if (columnIndex != -1 && !row.IsNull(columnIndex))
                        {
                            sOperation = (string)row.ItemArray[columnIndex];
                        }
                        // At this point szId holds the pid, so a root row (empty pid) is relabeled
                        // when the rewrite marker was present.
                        if (szId == string.Empty && xqueryNeedsRewrite)
                        {
                            sOperation = "Optimization Candidate";
                        }
                        childElement.SetAttribute("operation", sOperation);

                        columnIndex = table.Columns.IndexOf("query");
                        parentQuery = "";
                        if (columnIndex != -1 && !row.IsNull(columnIndex))
                        {
                            parentQuery = (string)row.ItemArray[columnIndex];
                        }
                        childElement.SetAttribute("query", parentQuery);

                        string sTemp = parentQuery.ToLower();
                        int nStartOfSelect = sTemp.IndexOf("select");
                        if (nStartOfSelect > 0)
                        {
                            sTemp = sTemp.Substring(nStartOfSelect);
                            parentQuery = sTemp;
                        }
                        // A push-down row is added as it is, and the loop goes on with the next row.
                        if (sOperation == "Push-Down Query")  // if this is a Push-Down Query then we are just showing the query that would go to the remote source.
                        {
                            childElement.SetAttribute("query", parentQuery);
                            AddXmlElement(childElement);
                            continue;
                        }

                        // Only the first chunk the parser yields is analysed; with no chunk the
                        // list stays empty and the query is left as it is.
                        List<TableName> cNames = new List<TableName>();
                        foreach (IParserChunk chunk in tempConn.Parser.Chunks(parentQuery))
                        {
                            cNames = analyzer.GetUnresolvedTables(chunk);
                            break;
                        }
                        string sResult;

                        try
                        {
                            foreach (TableName cn in cNames)
                            {
                                // An empty result leaves that name as written in the query.
                                sResult = crossqueryMapping.ResolveHash(cn.Qualifier, cn.Name);
                                if (sResult.Length > 0)
                                {
                                    // Both spaced and unspaced qualified forms are replaced with
                                    // the resolved name.
                                    parentQuery = parentQuery.Replace(cn.Qualifier + " . " + cn.Name, sResult);
                                    parentQuery = parentQuery.Replace(cn.Qualifier + "." + cn.Name, sResult);
                                }
                                childElement.SetAttribute("query", parentQuery);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        AddXmlElement(childElement);

                    }
                }
                // Cached so later calls return this document without rebuilding it.
                PlanAsXml = explainDocument.OuterXml;
            }
            catch (Exception ex)
            {
                FormatError(ex.Message);
            }

            return PlanAsXml;
        }

        /// <summary>
        /// Appends the element as the last child of its parent's container.
        /// </summary>
        private void AddXmlElement(XmlElement childElement)
        {
            AddXmlElement(childElement, -1);    // default is to add to the end.

        }
        /// <summary>
        /// Finds the first PlanElement whose id matches the child's pid and adds the child to that
        /// parent's PlanElements container, creating the container when absent. A pos of -1, or one
        /// at or past the end, appends; any other pos inserts before that index. With no matching
        /// parent, only an element with an empty pid is added, under the root.
        /// </summary>
        private void AddXmlElement(XmlElement childElement, int pos)
        {
            string sParentId = string.Format("//PlanElement[@id=\"{0}\"]", childElement.Attributes["pid"].Value);
            XmlNode parentElement = explainDocument.SelectSingleNode(sParentId);
            if (parentElement != null)
            {
                XmlNode childNode = parentElement.SelectSingleNode("PlanElements");
                if (childNode == null)
                {
                    childNode = explainDocument.CreateElement("PlanElements");
                    // InsertAfter with a null reference places the new container as the parent's
                    // first child.
                    parentElement.InsertAfter(childNode, null);
                }
                if (pos == -1 || pos >= childNode.ChildNodes.Count)
                {
                    childNode.AppendChild(childElement);
                }
                else
                {
                    childNode.InsertBefore(childElement, childNode.ChildNodes[pos]);
                }
            }
            else
            {
                if (childElement.Attributes["pid"].Value == string.Empty)
                {
                    XmlNode subNode = explainDocument.CreateElement("PlanElements");
                    // The root-level element is appended, and a new empty PlanElements node is
                    // placed first under the document element.
                    explainDocument.DocumentElement.AppendChild(childElement);
                    explainDocument.DocumentElement.InsertAfter(subNode, null);
                }
            }
        }

    }
}
