/*
 * Tests that the local storage connection starts and answers a query, that its parser splits a
 * script into typed chunks with named parameters, and that changing schema changes the session's
 * database; all three go through Hub.Local.
 */
using System.Linq;
using Quest.Toad.LocalDB;
using Quest.Toad.LocalDB.Mapping;
using Quest.Toad.Parser;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PlugInStartsAndLocalStorageConnectionAnswers()
        {
            LocalDBConnection local = Hub.Local;
            Assert.NotNull(MappingTableObject.Instance);
            Assert.False(local.Capabilities.Heterogeneous);
            Assert.Null(local.Mappings);
            Assert.Equal("localdb", local.Scheme.Name);
            // The first column of the result must equal the string "2", so the value is compared
            // as text.
            Assert.Equal(new[] { "2" }, Hub.Column(Hub.Run(local, "SELECT 1 + 1"), 0));
            Assert.NotNull(Hub.Cross().Mappings);
        }

        [Fact]
        public void ParserSplitsChunksAndFindsParameters()
        {
            IParserChunk[] chunks = Hub.Local.Parser.Chunks("SELECT ';' FROM t WHERE a = :first -- b = :no\n; toad: batch\nUPDATE t SET a = :second;/* note */ DELETE FROM t").ToArray();
            // The quoted semicolon must not split the text, and the "toad: batch" line must become
            // its own UserBatch chunk.
            Assert.Equal(new[] { ChunkTypes.Select, ChunkTypes.UserBatch, ChunkTypes.Update, ChunkTypes.Comment, ChunkTypes.Delete }, chunks.Select(c => c.ChunkType).ToArray());
            // The ":no" after "--" sits in a line comment, so only "first" is expected.
            Assert.Equal(new[] { "first" }, chunks[0].Parameters);
            Assert.Equal(new[] { "second" }, chunks[2].Parameters);
        }

        [Fact]
        public void ChangeSchemaSwitchesTheSessionDatabase()
        {
            System.Data.IDbConnection db = Hub.Local.Db();
            Hub.Local.ChangeSchema(db, "src");
            using (System.Data.IDataReader reader = Hub.Local.Query(db, "SELECT DATABASE()"))
            {
                reader.Read();
                Assert.Equal("src", reader.GetString(0));
            }
            // Hands the connection taken from Db back to Hub.Local.
            Hub.Local.Release(db);
        }
    }
}
