/*
 * Exercises SQLiteDatabase through IDatabase with xUnit facts, each writing under its own node
 * serials and reading the values back. Where setNodeValue writes in the background, waitFor polls
 * until the row appears, and some tests query the Cache table or sqlite_master directly over
 * SQLiteDatabase.getConnection. Two tests reach the private static fields _conn and
 * lastConnectTime by reflection to force a connection reopen during a call. deleteAllLogs and
 * DeleteAll clear data for every serial, and the asserts after them expect empty results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TempReport.API;
using TempReportDBWindows;
using Xunit;

namespace TempReportDBWindows.Tests
{
    /// <summary>
    /// The connection and both caches are static and the file is RFComm.db in the working
    /// directory, so the tests share one class and run one after another. Each test uses its own
    /// node serials.
    /// </summary>
    public class SQLiteDatabaseTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own
        /// SQLiteDatabase object, though all of them reach the same static connection.
        /// </summary>
        private IDatabase db = new SQLiteDatabase();

        /// <summary>
        /// setNodeValue writes on a background thread, so a read of the table waits for the row.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            // Polls every 50 ms for at most ten seconds; the final Assert checks the condition
            // once more, so a timeout fails the test instead of returning quietly.
            var until = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        private void setPage(int serial, string logid, int page, byte[] data)
        {
            // Wraps one page into the four single-item parallel lists that setPages expects.
            db.setPages(new List<int> { serial }, new List<string> { logid }, new List<int> { page }, new List<byte[]> { data });
        }

        [Fact]
        public void StoreCreatesEncryptedFileWithItsTables()
        {
            // Any call opens the store; this one only makes sure the file and its tables exist
            // before sqlite_master is read.
            db.GetAllNodes();

            var tables = new List<string>();
            using (var cmd = SQLiteDatabase.getConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type == 'table' ORDER BY name";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
            // ORDER BY name makes the list alphabetical, so any table added to or dropped from the
            // schema fails this assert.
            Assert.Equal(new[] { "Cache", "ExportValues", "GatewaysEx", "Logs", "NodeEvents", "Pages" }, tables);

            var head = new byte[16];
            using (var file = new FileStream("RFComm.db", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.ReadExactly(head);
            }
            // A plain SQLite file starts with the 16-byte text "SQLite format 3" followed by a NUL
            // byte, so a different head shows the file is not stored as plain SQLite.
            Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));
        }

        [Fact]
        public void NodeSettingsReadBackByType()
        {
            var date = new DateTime(2026, 12, 14, 8, 30, 15);
            db.setNodeValue(9101, "text", "hello");
            db.setNodeValue(9101, "long", 1234567890123L);
            db.setNodeValue(9101, "bool", true);
            db.setNodeValue(9101, "date", date);
            db.setNodeValue(9101, "nodate", (DateTime?)null);

            // These typed reads are asserted at once, without waitFor, whereas getNodeValueNames
            // below must be polled until the rows are written.
            Assert.Equal("hello", db.getNodeValue(9101, "text"));
            Assert.Equal(1234567890123L, db.getNodeLongValue(9101, "long"));
            Assert.True(db.getNodeBoolValue(9101, "bool"));
            Assert.Equal(date, db.getNodeDateValue(9101, "date"));
            Assert.Null(db.getNodeDateValue(9101, "nodate"));

            // A key that was never set reads as each getter's default: empty text, zero, false and
            // null.
            Assert.Equal("", db.getNodeValue(9101, "missing"));
            Assert.Equal(0, db.getNodeLongValue(9101, "missing"));
            Assert.False(db.getNodeBoolValue(9101, "missing"));
            Assert.Null(db.getNodeDateValue(9101, "missing"));

            var names = new[] { "bool", "date", "long", "nodate", "text" };
            // Only the presence of the five names is checked, so names left by earlier runs under
            // 9101 do not fail the test.
            waitFor(() => names.All(db.getNodeValueNames(9101).Contains));

            // Each write runs on its own thread, and the table keeps the last value set.
            for (int i = 0; i < 1000; i++)
            {
                // 1000 keys, each written twice, start 2000 background writes whose finishing
                // order is not fixed by the caller.
                db.setNodeValue(9102, "k" + i, "old");
                db.setNodeValue(9102, "k" + i, "new");
            }
            waitFor(() =>
            {
                using (var cmd = new SQLiteCommand("SELECT count(*) FROM Cache WHERE nodeserial == 9102 AND value == 'new'", SQLiteDatabase.getConnection()))
                {
                    // Exactly 1000 means every key ended on its second value: a key whose "old"
                    // write landed last would keep the count below 1000, and duplicate "new" rows
                    // would push it above.
                    return (long)cmd.ExecuteScalar() == 1000;
                }
            });
        }

        [Fact]
        public void OpeningWhileASettingIsWrittenDoesNotDeadlock()
        {
            // Stands for the first call of a process, or the reopen after 30 minutes.
            var conn = typeof(SQLiteDatabase).GetField("_conn", BindingFlags.NonPublic | BindingFlags.Static);
            ((SQLiteConnection)conn.GetValue(null))?.Close();
            // With the field cleared, the worker's setNodeValue and GetNodesComplete run against a
            // store that has no open connection.
            conn.SetValue(null, null);

            // Running the calls on a separate background thread lets Join time out instead of
            // hanging the test run if they block, and a stuck thread cannot keep the process
            // alive.
            var work = new Thread(() =>
            {
                db.setNodeValue(9111, "text", "a");
                db.GetNodesComplete();
            }) { IsBackground = true };
            work.Start();
            Assert.True(work.Join(TimeSpan.FromSeconds(20)));
            // Confirms that the write made during the reopen still reached the table.
            waitFor(() => db.getNodeValueNames(9111).Contains("text"));
        }

        [Fact]
        public void NodeSettingsBatchStoresEachTypeAndRollsBackOnUnknownType()
        {
            var date = new DateTime(2026, 1, 2, 3, 4, 5);
            // One node's dictionary holds each accepted value kind: string, bool, long, DateTime,
            // nullable DateTime and null.
            db.setNodeValues(new Dictionary<int, Dictionary<string, object>>
            {
                { 9201, new Dictionary<string, object> { { "text", "a" }, { "bool", false }, { "long", 42L }, { "date", date }, { "nodate", (DateTime?)date }, { "null", null } } },
            });
            // No waitFor here: even getNodeValueNames is read right after setNodeValues returns.
            Assert.Equal("a", db.getNodeValue(9201, "text"));
            Assert.False(db.getNodeBoolValue(9201, "bool"));
            // A bool is kept as its text form, so the plain string getter returns "False".
            Assert.Equal("False", db.getNodeValue(9201, "bool"));
            Assert.Equal(42L, db.getNodeLongValue(9201, "long"));
            Assert.Equal(date, db.getNodeDateValue(9201, "date"));
            Assert.Equal(date, db.getNodeDateValue(9201, "nodate"));
            // A stored null reads back as null, unlike a missing key, which reads as empty text,
            // and its name still counts among the six below.
            Assert.Null(db.getNodeValue(9201, "null"));
            Assert.Equal(6, db.getNodeValueNames(9201).Count);

            var bad = new Dictionary<int, Dictionary<string, object>>
            {
                { 9202, new Dictionary<string, object> { { "text", "b" }, { "int", 7 } } },
            };
            // The boxed 7 is an int, not a long, and is rejected. Assert.Throws needs exactly
            // Exception, not a subclass.
            var ex = Assert.Throws<Exception>(() => db.setNodeValues(bad));
            Assert.Equal("Error #020102062015: Unknown type.", ex.Message);
            // The valid "text" entry for 9202 is gone as well, so the whole batch is undone, not
            // only the bad entry.
            Assert.Empty(db.getNodeValueNames(9202));
        }

        [Fact]
        public void ActiveNodesFollowAddAndRemove()
        {
            db.addNode(9301);
            Assert.Contains(9301, db.GetAllNodes());
            db.removeNode(9301);
            Assert.DoesNotContain(9301, db.GetAllNodes());
        }

        [Fact]
        public void LogPagesReadBack()
        {
            // Pages are given in the order 3 then 1; the listing below expects them ascending, and
            // page 2, never written, reads as null.
            db.setPages(new List<int> { 9401, 9401 }, new List<string> { "L1", "L1" }, new List<int> { 3, 1 }, new List<byte[]> { new byte[] { 3 }, new byte[] { 1 } });

            Assert.Equal(new byte[] { 3 }, db.getPage(9401, "L1", 3));
            Assert.Null(db.getPage(9401, "L1", 2));
            Assert.Equal(new[] { 1, 3 }, db._getLogsPages(9401, "L1"));
            Assert.Equal(new[] { "L1" }, db._getLogsFromPages(9401));
            Assert.Contains(9401, db.GetNodesComplete());

            // One serial but no log ids, page numbers or data; the next two calls fill the lists
            // one at a time and still leave them unequal.
            var ex = Assert.Throws<Exception>(() => db.setPages(new List<int> { 9402 }, new List<string>(), new List<int>(), new List<byte[]>()));
            Assert.Equal("Wrong parameters", ex.Message);
            Assert.Throws<Exception>(() => db.setPages(new List<int> { 9402 }, new List<string> { "L1" }, new List<int>(), new List<byte[]>()));
            Assert.Throws<Exception>(() => db.setPages(new List<int> { 9402 }, new List<string> { "L1" }, new List<int> { 1 }, new List<byte[]>()));
            // None of the rejected calls left any page behind for 9402.
            Assert.DoesNotContain(9402, db.GetNodesComplete());
        }

        [Fact]
        public void LogMetadataReadsBack()
        {
            // Only a parameter is written, with no pages, yet the log then exists and appears in
            // _getLogs.
            db.setLogsParameter(9501, "L2", "unit", "C");

            Assert.Equal("C", db.getLogsParameter(9501, "L2", "unit"));
            // With defaultValue omitted, a missing parameter reads as null.
            Assert.Null(db.getLogsParameter(9501, "L2", "missing"));
            Assert.Equal("none", db.getLogsParameter(9501, "L2", "missing", "none"));
            Assert.True(db.isLogExist(9501, "L2"));
            Assert.False(db.isLogExist(9501, "L3"));
            Assert.Equal(new[] { "L2" }, db._getLogs(9501));
        }

        [Fact]
        public void DeletingRemovesWhatIsRead()
        {
            setPage(9601, "A", 1, new byte[] { 1 });
            setPage(9601, "A", 2, new byte[] { 2 });
            setPage(9601, "B", 1, new byte[] { 3 });

            // Removing one page keeps the log's other page and the log itself.
            db.deleteLogPage(9601, "A", 1);
            Assert.Null(db.getPage(9601, "A", 1));
            Assert.Equal(new[] { 2 }, db._getLogsPages(9601, "A"));
            Assert.True(db.isLogExist(9601, "A"));

            // deleteLogs removes the remaining page of A and drops A from the log list, leaving B.
            db.deleteLogs(9601, "A");
            Assert.Null(db.getPage(9601, "A", 2));
            Assert.Equal(new[] { "B" }, db._getLogs(9601));

            db.deleteAllLogs(9601);
            Assert.Null(db.getPage(9601, "B", 1));
            Assert.Empty(db._getLogs(9601));
            // After deleteAllLogs for the node, new pages can still be written and read.
            setPage(9601, "C", 1, new byte[] { 4 });
            Assert.Equal(new byte[] { 4 }, db.getPage(9601, "C", 1));

            setPage(9602, "D", 1, new byte[] { 5 });
            // Without a serial, every node's pages and logs go, so GetNodesComplete must be empty
            // across all serials in the file.
            db.deleteAllLogs();
            Assert.Empty(db.GetNodesComplete());
            Assert.Null(db.getPage(9602, "D", 1));
            // isLogExist is false, so log records are removed along with the pages.
            Assert.False(db.isLogExist(9601, "C"));

            db.setNodeValues(new Dictionary<int, Dictionary<string, object>> { { 9603, new Dictionary<string, object> { { "name", "n" } } } });
            setPage(9603, "E", 1, new byte[] { 6 });
            // DeleteAll also clears node settings, and the reads below see that at once.
            db.DeleteAll();
            Assert.Equal("", db.getNodeValue(9603, "name"));
            Assert.Empty(db.getNodeValueNames(9603));
            Assert.Null(db.getPage(9603, "E", 1));
            Assert.False(db.isLogExist(9603, "E"));
        }

        [Fact]
        public void NodeEventsKeepTheLatestPerNodeNewestFirst()
        {
            var first = new DateTime(2026, 3, 1, 10, 0, 0);
            db.addNodeEvent(9701, "low", first, "1");
            db.addNodeEvent(9701, "high", first.AddHours(2), "2");
            // 9701 gets two events, at +0h and +2h, and 9702 gets one at +1h.
            db.addNodeEvent(9702, "low", first.AddHours(1), "3");

            var events = db.getNodeEvents().Where(e => e.SerialNumber == 9701 || e.SerialNumber == 9702).ToList();
            // Only one event per node is listed; 9701's latest at +2h comes before 9702's at +1h,
            // so the order is newest first.
            Assert.Equal(new[] { 9701, 9702 }, events.Select(e => e.SerialNumber));
            Assert.Equal("high", events[0].Name);
            Assert.Equal(first.AddHours(2), events[0].Time);
            Assert.Equal("2", events[0].Data);
        }

        [Fact]
        public void GatewaysAreOverwrittenListedAndDeleted()
        {
            db.updateGatewayInfo("test-gw-2", "old", "127.0.0.3");
            // The second call for the same MAC replaces both the name and the address.
            db.updateGatewayInfo("test-gw-2", "second", "127.0.0.2");
            db.updateGatewayInfo("test-gw-1", "first", "127.0.0.1");

            var gateways = db.getGateways().Where(g => g.Mac.StartsWith("test-gw-")).ToList();
            // The listing is sorted by MAC, so test-gw-1 comes first although it was added last.
            Assert.Equal(new[] { "test-gw-1", "test-gw-2" }, gateways.Select(g => g.Mac));
            Assert.Equal("second", gateways[1].Name);
            Assert.Equal("127.0.0.2", gateways[1].IpAddress);

            // Calls keep the connection from being reopened under a listing still being read.
            var lastConnectTime = typeof(SQLiteDatabase).GetField("lastConnectTime", BindingFlags.NonPublic | BindingFlags.Static);
            // The last connect is set to 300 ms short of 30 minutes ago; after the 500 ms sleep,
            // 30 minutes and 200 ms have passed when GetAllNodes runs.
            lastConnectTime.SetValue(null, DateTime.Now.AddMinutes(-30).AddMilliseconds(300));
            using (var listing = db.getGateways().GetEnumerator())
            {
                Assert.True(listing.MoveNext());
                Thread.Sleep(500);
                db.GetAllNodes();
                // The listing opened before the threshold must still advance after the later call.
                Assert.True(listing.MoveNext());
            }

            // Deleting a MAC that was never stored does not throw.
            db.deleteGateway("test-gw-none");
            db.deleteGateway("test-gw-1");
            Assert.Equal(new[] { "test-gw-2" }, db.getGateways().Where(g => g.Mac.StartsWith("test-gw-")).Select(g => g.Mac));
        }

        [Fact]
        public void ExportProgressIsKeptPerPageAndDestination()
        {
            db.setLogPageExportedValue("csv", 9801, "L1", 2, 17);
            Assert.Equal(17, db.getLogPageExportedValue("csv", 9801, "L1", 2));

            // Rewriting the csv value replaces 17 with 20, and the xml entry for the same page is
            // kept separately.
            db.setLogPageExportedValue("csv", 9801, "L1", 2, 20);
            db.setLogPageExportedValue("xml", 9801, "L1", 2, 5);
            Assert.Equal(20, db.getLogPageExportedValue("csv", 9801, "L1", 2));
            Assert.Equal(5, db.getLogPageExportedValue("xml", 9801, "L1", 2));
            // A page with no stored progress reads as 0.
            Assert.Equal(0, db.getLogPageExportedValue("csv", 9801, "L1", 3));
        }
    }
}
