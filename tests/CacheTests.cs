/*
 * Exercises the cache table and the {MAX:column} placeholder against a core built with an empty
 * configuration. The first test merges two updates and checks that a row whose two key columns
 * match is replaced while all others stay; it also checks that Execute runs plain SQL on the
 * cached table. The second test checks what the placeholder expands to before the table exists,
 * while it is empty, and once it holds rows. Each test names its table with a new GUID, so no two
 * runs use the same table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ZabotaSDK.Data;
using ZabotaSDK.Models;
using ZabotaSDK.Transformers;
using Xunit;

namespace RenlaZo.Tests {
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so these tests use the core log one at
    /// a time with the other classes in "Core log".
    /// </summary>
    [Collection("Core log")]
    public class CacheTests {
        /// <summary>
        /// Builds a table with columns a (long), b, v (strings) and d (DateTime); each row's values
        /// are taken in that column order.
        /// </summary>
        private static DataTable Rows(params object[][] rows) {
            var table = new DataTable();
            table.Columns.Add("a", typeof(long));
            table.Columns.Add("b", typeof(string));
            table.Columns.Add("v", typeof(string));
            table.Columns.Add("d", typeof(DateTime));
            foreach (var row in rows) table.Rows.Add(row);
            return table;
        }

        private static string Dump(DataTable table) {
            return string.Join(",", table.Rows.Cast<DataRow>().Select(r => r["a"] + r["b"].ToString() + r["v"]));
        }

        [Fact]
        public void CacheMergesByTwoKeysAndRunsRunBefore() {
            string name = "t" + Guid.NewGuid().ToString("N");
            var d = new DateTime(2026, 1, 1);
            using (var core = RulesTests.CoreWith("")) {
                var cache = new ZabotaCacheTable(core, name, new[] { "a", "b" });
                cache.InitDatabase(Rows());
                cache.Update(Rows(new object[] { 1L, "x", "old", d }, new object[] { 1L, "y", "old", d }));
                // Key (1,x) is in both updates, so its v becomes new; (1,y) comes only from the
                // first update and stays old; (2,x) is added, which gives 1xnew,1yold,2xnew.
                cache.Update(Rows(new object[] { 1L, "x", "new", d }, new object[] { 2L, "x", "new", d }));

                var result = cache.GetDataTable();
                Assert.Equal(name, result.TableName);
                Assert.Equal("1xnew,1yold,2xnew", Dump(result));
                Assert.Equal(typeof(DateTime), result.Columns["d"].DataType);

                // Only the (1,y) row has v = 'old', so removing it leaves 1xnew,2xnew.
                cache.Execute("DELETE FROM " + name + " WHERE v = 'old'");
                Assert.Equal("1xnew,2xnew", Dump(cache.GetDataTable()));
            }
        }

        [Fact]
        public void MaxPlaceholderTakesTheCachedStateAsLiterals() {
            string name = "t" + Guid.NewGuid().ToString("N");
            using (var core = RulesTests.CoreWith("")) {
                var cache = new ZabotaCacheTable(core, name, new[] { "a" });
                var transformer = new ScriptCacheTransformer(new Script { Name = name }, cache);
                // Before InitDatabase the placeholder already expands to the literal NULL.
                Assert.Equal("a > COALESCE(NULL, 0)", transformer.Transform("a > COALESCE({MAX:a}, 0)"));

                cache.InitDatabase(Rows());
                Assert.Equal("NULL", transformer.Transform("{MAX:a}"));

                cache.Update(Rows(new object[] { 9L, "O'Neil", "v", new DateTime(2026, 2, 3, 4, 5, 6) },
                    new object[] { 10L, "A", "v", new DateTime(2025, 1, 1) }));
                // a is compared as a number, so 10 wins over 9. b is compared as text, so O'Neil
                // wins over A and its quote is doubled. d gives the later date as yyyy-MM-dd
                // HH:mm:ss.
                Assert.Equal("10 'O''Neil' '2026-02-03 04:05:06'", transformer.Transform("{MAX:a} {MAX:b} {MAX:d}"));
            }
        }
    }
}
