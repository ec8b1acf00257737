/*
 * Tests of explain plans. GenerateExplainPlan returns XML of nested PlanElement nodes with id,
 * pid, operation and query, and the same call fills ExplainPlanDataSet and ExplainPlan, which the
 * tests compare against the returned XML. Cross statements are first mapped with MapStatement, so
 * their plans show remote names and one Push-Down Query step per remote read. The tests also cover
 * the error element for a refused statement, the rewrite marker, and saving a plan to a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Example;
using Quest.Toad.ConnectionManager;
using Quest.Toad.Db;
using Quest.Toad.LocalDB;
using Quest.Toad.Parser;
using Quest.Toad.Util;
using Xunit;

namespace Tests
{
    public class ExplainTests
    {
        private static XmlDocument Plan(LocalDBConnection connection, string sql)
        {
            XmlDocument plan = new XmlDocument();
            // LoadXml throws on malformed text, so a bad plan fails the test here.
            plan.LoadXml(connection.GenerateExplainPlan(sql, null, null));
            return plan;
        }

        private static string Mapped(LocalDBConnection cross, string sql)
        {
            Connection target;
            // The statement is wrapped as one select chunk with no extra items; the target
            // connection MapStatement picks is discarded.
            return cross.Mappings.MapStatement(new ParserChunk(sql, ChunkTypes.Select, new List<string>()), out target);
        }

        [Fact]
        public void PlanNestsStepsUnderTheirParentWithRemoteNames()
        {
            LocalDBConnection cross = Hub.Cross();
            XmlDocument plan = Plan(cross, Mapped(cross, "SELECT p.id, p.name FROM odbcsrc.src.people p WHERE p.id > 1"));
            // The root is the element with an empty pid, and its query shows src.people in place
            // of the hashed Hub table.
            XmlElement root = (XmlElement)plan.SelectSingleNode("/ExplainPlan/PlanElement[@pid='']");
            Assert.Equal("SELECT p.id, p.name FROM src.people p WHERE p.id > 1", root.GetAttribute("query"));
            XmlElement step = (XmlElement)root.SelectSingleNode("PlanElements/PlanElement");
            // Its child step, id 2 under parent 1, pushes down only the selected columns and
            // leaves the filter out.
            Assert.Equal(new[] { "2", "1", "Push-Down Query", "SELECT id, name FROM src.people" },
                new[] { "id", "pid", "operation", "query" }.Select(step.GetAttribute).ToArray());
            // Two data set rows, the root and the push-down step, match the two elements.
            Assert.Equal(2, cross.ExplainPlanDataSet.Rows.Count);
            Assert.Equal(plan.OuterXml, cross.ExplainPlan);

            XmlDocument local = Plan(Hub.Local, "SELECT a.name FROM src.people a JOIN src.people b ON b.id = a.id");
            // A local join gives two child steps under the root with id 1.
            Assert.Equal(2, local.SelectNodes("/ExplainPlan/PlanElement[@id='1']/PlanElements/PlanElement[@pid='1']").Count);

            // MariaDB's own plan has no parent column: its second row hangs under its first.
            LocalDBExplain mysql = new LocalDBExplain();
            mysql.Explain(ConnectionHierarchy.Instance.Find(Start.MySqlSourceName).Connection, "SELECT a.name FROM src.people a JOIN src.people b ON b.id = a.id", null, null);
            XmlDocument plain = new XmlDocument();
            plain.LoadXml(mysql.DataSetAsExplainXML);
            // Single throws unless exactly one second-level element hangs under the first row.
            Assert.Single(plain.SelectNodes("/ExplainPlan/PlanElement[@pid='']/PlanElements/PlanElement[@pid='1']").Cast<XmlNode>());
        }

        [Fact]
        public void EveryPushDownStepOfAMappedJoinIsInThePlan()
        {
            LocalDBConnection cross = Hub.Cross();
            XmlDocument plan = Plan(cross, Mapped(cross, "SELECT p.name, q.id FROM odbcsrc.src.people p JOIN odbcsrc.src.people q ON q.id = p.id"));
            // Each side of the self-join reads the remote table on its own, giving two push-down
            // steps, and every data set row has its element.
            XmlNodeList steps = plan.SelectNodes("//PlanElement[@operation='Push-Down Query']");
            Assert.Equal(2, steps.Count);
            Assert.Equal(cross.ExplainPlanDataSet.Rows.Count, plan.SelectNodes("//PlanElement").Count);
        }

        [Fact]
        public void RefusedStatementGivesTheErrorElement()
        {
            // A statement the server refuses gives a single element whose error_h attribute holds
            // the server message.
            Assert.Equal("<ExplainPlan><PlanElement StatementId=\"1\" error_h=\"Table 'nosuch.t' doesn't exist\" /></ExplainPlan>",
                Hub.Local.GenerateExplainPlan("SELECT * FROM nosuch.t", null, null));
        }

        [Fact]
        public void RewriteMarkerIsDroppedAndMarksTheRoot()
        {
            // The NEEDS REWRITE comment is stripped from the query text and the root becomes
            // Optimization Candidate, while the step under it keeps its own operation.
            XmlDocument plan = Plan(Hub.Local, "/*NEEDS REWRITE*/SELECT name FROM src.people");
            Assert.Equal("Optimization Candidate", plan.SelectSingleNode("/ExplainPlan/PlanElement/@operation").Value);
            Assert.Equal("SELECT name FROM src.people", plan.SelectSingleNode("/ExplainPlan/PlanElement/@query").Value);
            Assert.NotEqual("Optimization Candidate", plan.SelectSingleNode("//PlanElement[@pid='1']/@operation").Value);
        }

        [Fact]
        public void SaveWritesOptionsSqlProviderMetadataColumnsAndPlan()
        {
            LocalDBConnection local = Hub.Local;
            // The global current connection is set to local before the plan is generated and saved
            // on that same connection.
            Global.CurrentConnection = local;
            local.GenerateExplainPlan("SELECT name FROM src.people", null, null);
            string file = Path.GetTempFileName();
            local.SaveExplainPlan(file);
            XmlDocument saved = new XmlDocument();
            saved.Load(file);
            // The saved document holds the connection name, the SQL, the provider, metadata naming
            // error_h, the column definitions and the plan under XPLAN.
            Assert.Equal("LocalStorage", saved.SelectSingleNode("/Save/Connection/@name").Value);
            Assert.Equal("SELECT name FROM src.people", saved.SelectSingleNode("/Save/Sql").InnerText);
            Assert.Equal("MySQL", saved.SelectSingleNode("/Save/Provider").InnerText);
            Assert.Contains("error_h", saved.SelectSingleNode("/Save/MetaData").InnerText);
            Assert.Equal(local.ExplainPlanColDefs, saved.SelectSingleNode("/Save/ColDefs").InnerText);
            Assert.NotNull(saved.SelectSingleNode("/Save/XPLAN/ExplainPlan/PlanElement[@id='1']"));
        }
    }
}
