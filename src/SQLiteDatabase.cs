/*
 * Stores node settings, log pages, per-log parameters, gateways, node events and export counts in
 * one SQLite file, reached through one static connection that getConnection opens, gives its
 * schema and reopens after 30 idle minutes. Settings and pages also live in static memory maps
 * shared by every instance: reads fill the settings map from the Cache table and setters update it
 * directly, while only setPages fills the page map that getPage checks first. Typed getters and
 * setters convert values to text, dates as ddMMyyyyHHmmss and flags as True or False. Separate
 * static locks serialize the Cache table, the Pages table with its map, and the active-node rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Threading;
using TempReport.API;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;

namespace TempReportDBWindows
{
    /// <summary>
    /// Implements IDatabase over SQLite. All state lives in static fields, so every instance works
    /// on the same connection, caches and locks, and creating more than one instance shares
    /// everything.
    /// </summary>
    public class SQLiteDatabase : IDatabase
    {
        /// <summary>
        /// Per-node settings cache: serial, then name, then value. It is static, so every instance
        /// shares it. An empty string here also records "no row", so repeat misses do not query the
        /// table again. Every access locks the dictionary, inside CacheTableLock where both are taken.
        /// </summary>
        private static Dictionary<int, Dictionary<string, string>> cacheLevel2 = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>
        /// Page cache: serial, then log id, then page number, then the page bytes. It is read and
        /// changed under PagesTableLock. deleteAllLogs(int) leaves a node's entry set to null, so
        /// readers check each level for null as well as for presence.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Dictionary<int, byte[]>>> cacheLevel2Pages = new Dictionary<int, Dictionary<string, Dictionary<int, byte[]>>>();

        /// <summary>
        /// Serializes Cache table work by getNodeValue, getNodeValueNames, setNodeValues, the
        /// background writer of setNodeValue and DeleteAll.
        /// </summary>
        private static object CacheTableLock = new object();
        /// <summary>
        /// Guards the Pages table and cacheLevel2Pages together, so for other holders of this lock
        /// a page row and its memory copy change as one step.
        /// </summary>
        private static object PagesTableLock = new object();
        /// <summary>
        /// Taken only by addNode, removeNode and GetAllNodes, which work on the 'active' rows of
        /// the Cache table; it is separate from CacheTableLock, so those rows can be written while
        /// another thread holds that lock.
        /// </summary>
        private static object NodesLock = new object();

        /// <summary>
        /// Returns how many measurements of one log page were recorded as exported to the named
        /// system. A missing row and a NULL column both give 0, so callers cannot tell them apart.
        /// </summary>
        public int getLogPageExportedValue(string destinationSystem, int serialNumber, string logid, int pageNumber)
        {
            // The four filter columns are the whole ExportValues key, so at most one row can match
            // and the loop below returns on the first.
            using (var cmd = new SQLiteCommand("SELECT measurements FROM ExportValues WHERE export_system == @1 AND nodeserial == @2 AND logid == @3 AND page_number == @4"))
            {
                // getConnection hands back the shared connection, which the using block does not
                // close; only the command is disposed.
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = destinationSystem;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = serialNumber;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = logid;
                cmd.Parameters.Add(param3);

                var param4 = cmd.CreateParameter();
                param4.ParameterName = "@4";
                param4.Value = pageNumber;
                cmd.Parameters.Add(param4);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var val = reader.GetValue(0);
                        if (val is DBNull)
                        {
                            return 0;
                        }
                        // The integer column comes back as a long, so it is converted to int.
                        return Convert.ToInt32(val);
                    }
                }
            }
            
            // Reached when no row matches, e.g. a page never passed to setLogPageExportedValue for
            // this system.
            return 0;
        }

        /// <summary>
        /// Records the measurement count for one page and system. INSERT OR REPLACE overwrites the
        /// earlier count for the same four keys, so calling with 12 after 8 leaves 12, not 20.
        /// </summary>
        public void setLogPageExportedValue(string destinationSystem, int serialNumber, string logid, int pageNumber, int amountOfMeasurements)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO ExportValues (export_system, nodeserial, logid, page_number, measurements) VALUES (@1, @2, @3, @4, @5)"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = destinationSystem;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = serialNumber;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = logid;
                cmd.Parameters.Add(param3);

                var param4 = cmd.CreateParameter();
                param4.ParameterName = "@4";
                param4.Value = pageNumber;
                cmd.Parameters.Add(param4);

                var param5 = cmd.CreateParameter();
                param5.ParameterName = "@5";
                param5.Value = amountOfMeasurements;
                cmd.Parameters.Add(param5);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Guards _conn and lastConnectTime; every table method gets its connection through
        /// getConnection, so this lock is taken on each database call.
        /// </summary>
        private static object connectLocker = new object();
        /// <summary>
        /// Time of the last getConnection call, compared with the current time to decide the
        /// 30-minute reopen.
        /// </summary>
        private static DateTime lastConnectTime = DateTime.Now;
        /// <summary>
        /// The one connection shared by all instances and threads; null before the first
        /// getConnection call and between a close and the next open.
        /// </summary>
        private static SQLiteConnection _conn = null;
        /// <summary>
        /// Opens the connection on first use and reopens it once 30 minutes have passed since it
        /// was last asked for. Each open re-runs the CREATE TABLE IF NOT EXISTS statements, so a new
        /// file gets its schema.
        /// </summary>
        public static SQLiteConnection getConnection()
        {
            lock (connectLocker)
            {	
                // lastConnectTime is set on every call, so the reopen comes only after 30 minutes
                // without a call, not under readers and transactions in use while calls come.
                if(_conn != null && (DateTime.Now - lastConnectTime).TotalMinutes >= 30)
                {
                    _conn.Close();
                    _conn = null;
                }

                // True on the first call and right after the close above. The CREATE TABLE IF NOT
                // EXISTS statements leave tables that already exist, and their rows, as they are.
                if (_conn == null)
                {
                    _conn = new SQLiteConnection();
                    _conn.ConnectionString = "Data Source=RFComm.db;Version=3;New=False;Compress=True;Password=DATABASE_PASSWORD;";

                    _conn.Open();

                    {
                        var cmd = _conn.CreateCommand();
                        // Pages is keyed on node, page number and log id, so INSERT OR REPLACE in
                        // setPages overwrites a page with the same number in the same log.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Pages ( nodeserial integer, pagenum INTEGER, logid varchar(14), data BLOB, primary key (nodeserial, pagenum, logid))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // One value per setting name per node; the 'active' rows of addNode and
                        // removeNode live here too.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Cache ( nodeserial integer, name text, value text, primary key (nodeserial, name))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // One value per node, log id and name; setPages writes a "Dummy" row here
                        // for each log it stores.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Logs ( nodeserial integer, logid varchar(14), name text, value text, primary key (nodeserial, logid, name))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // The key is nodeserial alone, so the table holds at most one event per
                        // node and each new event replaces the previous one.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS NodeEvents ( nodeserial integer, eventname text, eventtime datetime default current_timestamp, eventdata text, primary key (nodeserial))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // Gateways are keyed by mac, so updateGatewayInfo with a known mac
                        // overwrites that gateway's name and address.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS GatewaysEx ( mac text, name text, ipaddress text, primary key (mac))";
                        cmd.ExecuteNonQuery();
                    }

                    {
                        var cmd = _conn.CreateCommand();
                        // One stored count per export system, node, log and page, read and written
                        // by the two ExportValues methods.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS ExportValues ( export_system text, nodeserial integer, logid varchar(14), page_number integer, measurements integer, primary key (export_system, nodeserial, logid, page_number))";
                        cmd.ExecuteNonQuery();
                    }
                }

                // Set on the reuse path too, so each call pushes the next reopen 30 minutes
                // further out.
                lastConnectTime = DateTime.Now;
                return _conn;
            }
        }

        /// <summary>
        /// Lazily yields gateways sorted by mac; the query runs only when enumeration starts, and
        /// the reader stays open until the caller finishes or disposes the enumerator.
        /// </summary>
        public IEnumerable<GatewayInfo> getGateways()
        {
            using (var cmd = new SQLiteCommand("SELECT mac, name, ipaddress FROM GatewaysEx ORDER BY mac"))
            {
                cmd.Connection = getConnection();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new GatewayInfo(reader.GetString(0), reader.GetString(1), reader.GetString(2));
                    }
                }
            }
        }
    
        /// <summary>
        /// Removes the gateway row with this mac; an unknown mac deletes nothing and raises no
        /// error.
        /// </summary>
        public void deleteGateway(string mac)
        {
            using (var cmd = new SQLiteCommand("DELETE FROM GatewaysEx WHERE mac == @1"))
            {
                cmd.Connection = getConnection();
                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = mac;
                cmd.Parameters.Add(param1);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a gateway or, since mac is the primary key, replaces the name and address of the
        /// existing one.
        /// </summary>
        public void updateGatewayInfo(string mac, string name, string ipaddress)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO GatewaysEx (mac, name, ipaddress) VALUES (@1, @2, @3)"))
            {
                cmd.Connection = getConnection();
                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = mac;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = name;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = ipaddress;
                cmd.Parameters.Add(param3);

                cmd.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Empties the Pages, Cache and Logs tables and then both memory caches; GatewaysEx,
        /// NodeEvents and ExportValues keep their rows. Each table is emptied before its cache is
        /// cleared.
        /// </summary>
        public void DeleteAll()
        {
            var connection = getConnection();
            lock (PagesTableLock)
            {
                var cmd = connection.CreateCommand();
                cmd.CommandText = "DELETE FROM Pages";
                cmd.ExecuteNonQuery();
            }
            lock (CacheTableLock)
            {
                var cmd = connection.CreateCommand();
                cmd.CommandText = "DELETE FROM Cache";
                cmd.ExecuteNonQuery();
            }

            {
                // The Logs delete takes no lock, matching the other Logs methods, none of which
                // lock.
                var cmd = connection.CreateCommand();
                cmd.CommandText = "DELETE FROM Logs";
                cmd.ExecuteNonQuery();
            }

            // The settings cache is locked on the dictionary itself, as getNodeValue and
            // setNodeValue do.
            lock (cacheLevel2)
            {
                cacheLevel2.Clear();
            }
            // The page cache is cleared under its own lock, after the Pages rows are already gone.
            lock (PagesTableLock)
            {
                cacheLevel2Pages.Clear();
            }
        }

        /// <summary>
        /// Yields stored events newest first. Because nodeserial is the table's whole key, this is
        /// at most one event per node.
        /// </summary>
        public IEnumerable<NodeEvent> getNodeEvents()
        {
            using (var cmd = new SQLiteCommand("SELECT nodeserial, eventname, eventtime, eventdata FROM NodeEvents ORDER BY eventtime DESC"))
            {
                cmd.Connection = getConnection();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        NodeEvent ne = new NodeEvent();
                        ne.SerialNumber = reader.GetInt32(0);
                        ne.Name = reader.GetString(1);
                        ne.Time = reader.GetDateTime(2);
                        ne.Data = reader.GetString(3);
                        yield return ne;
                    }
                }
            }
        }

        /// <summary>
        /// Stores an event for the node, replacing whatever event that node had before, since the
        /// table keeps one row per nodeserial.
        /// </summary>
        public void addNodeEvent(int serialNumber, string eventName, DateTime eventTime, string eventData)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO NodeEvents (nodeserial, eventname, eventtime, eventdata) VALUES (@1, @2, @3, @4)"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = eventName;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = eventTime;
                cmd.Parameters.Add(param3);

                var param4 = cmd.CreateParameter();
                param4.ParameterName = "@4";
                param4.Value = eventData;
                cmd.Parameters.Add(param4);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads a flag from its text: a match to "true" in any letter case gives true, so "True"
        /// from setNodeValue(bool) and "TRUE" both count, while null, "" or "1" give false.
        /// </summary>
        public bool getNodeBoolValue(int serialNumber, string key)
        {
            var val = getNodeValue(serialNumber, key);
            if (val == null)
            {
                return false;
            }
            return string.Compare(val, "true", true) == 0;
        }
        /// <summary>
        /// Turns a stored date back into a DateTime. Null or "", the text setNodeValue writes for a
        /// null date, gives null.
        /// </summary>
        public DateTime? getNodeDateValue(int serialNumber, string key)
        {
            var val = getNodeValue(serialNumber, key);
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }
            // The text must be exactly 14 digits: day, month, four-digit year, then 24-hour hours,
            // minutes and seconds; any other text throws FormatException. The null provider means
            // the current culture is used.
            return DateTime.ParseExact(val, "ddMMyyyyHHmmss", null);
        }
        /// <summary>
        /// Returns the text stored for one node setting, memory first. On a memory miss it queries
        /// the Cache table and caches the outcome: the stored text, null for a NULL column, or ""
        /// when no row exists. So "" stands both for an empty value and for no value at all.
        /// </summary>
        public string getNodeValue(int serialNumber, string key)
        {
            // Creates an empty per-node map on the first look-up, so later calls need only check
            // the key.
            lock (cacheLevel2)
            {
                if (!cacheLevel2.ContainsKey(serialNumber))
                {
                    cacheLevel2[serialNumber] = new Dictionary<string, string>();
                }
                if (cacheLevel2[serialNumber].ContainsKey(key))
                {
                    return cacheLevel2[serialNumber][key];
                }
            }

            // Default for the no-row case; it stays "" when the reader yields nothing.
            var returnVal = "";
            // The query runs outside the memory lock, so other threads can read cached values
            // meanwhile; only holders of CacheTableLock wait.
            lock (CacheTableLock)
            {
                using (var cmd = new SQLiteCommand("SELECT value FROM Cache WHERE nodeserial == @1 AND name == @2"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    var param2 = cmd.CreateParameter();
                    param2.ParameterName = "@2";
                    param2.Value = key;
                    cmd.Parameters.Add(param2);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Node serial and name form the key, so at most one row comes back; the
                        // loop reads it and stops.
                        while (reader.Read())
                        {
                            var val = reader.GetValue(0);
                            if (val is DBNull)
                            {
                                returnVal = null;
                                break;
                            }

                            returnVal = (string)val;
                            break;
                        }
                    }
                }

                // A miss is cached as well, so a later call returns this value without touching the
                // table. A value set since the check above is kept, and the node's map is made
                // again if DeleteAll cleared it.
                lock (cacheLevel2)
                {
                    cacheLevel2.TryAdd(serialNumber, new Dictionary<string, string>());
                    cacheLevel2[serialNumber].TryAdd(key, returnVal);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Lists every setting name stored in the table for a node, 'active' included. It reads
        /// only the table, so a name whose setNodeValue background write has not run yet is not
        /// listed.
        /// </summary>
        public List<string> getNodeValueNames(int serialNumber)
        {
            var returnVal = new List<string>();
            lock (CacheTableLock)
            {
                using (var cmd = new SQLiteCommand("SELECT name FROM Cache WHERE nodeserial == @1"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            returnVal.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Reads a whole-number setting: null or "" gives 0, text such as "42" gives 42, and text
        /// that is not a valid long throws from long.Parse.
        /// </summary>
        public long getNodeLongValue(int serialNumber, string key)
        {
            var val = getNodeValue(serialNumber, key);
            if (string.IsNullOrEmpty(val))
            {
                return 0;
            }
            return long.Parse(val);
        }

        /// <summary>
        /// Writes many settings for many nodes in one transaction under CacheTableLock, turning
        /// each value into the same text the single-value setters produce. Unlike setNodeValue it
        /// writes on the calling thread. A null or empty outer map returns at once.
        /// </summary>
        public void setNodeValues(Dictionary<int, Dictionary<string, object>> values)
        {
            if (values == null)
            {
                return;
            }
            if (values.Keys.Count == 0)
            {
                return; 
            }

            var connection = getConnection();
            lock (CacheTableLock)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    //Start a transaction
                    using (var trans = connection.BeginTransaction())
                    {
                        // One command is reused for every row; only its parameters change.
                        cmd.CommandText = "INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, @2, @3)";

                        foreach (var serial in values.Keys)
                        {
                            var dic = values[serial];

                            foreach (var key in dic.Keys)
                            {
                                // Parameters of the previous row are dropped, so the three added
                                // below are the only ones bound.
                                cmd.Parameters.Clear();

                                string val = null;
                                var value = dic[key];
                                // A null value is stored as NULL and cached as null, so
                                // getNodeValue later returns null rather than "".
                                if (value == null)
                                {
                                    val = null;
                                }
                                else if (value is string)
                                {
                                    val = value as string;
                                }
                                else if (value is bool)
                                {
                                    // Same text as setNodeValue(bool), which getNodeBoolValue
                                    // matches without regard to letter case.
                                    val = (bool)value ? "True" : "False";
                                }
                                else if (value is long)
                                {
                                    val = value.ToString();
                                }
                                else if (value is DateTime)
                                {
                                    // Same 14-character ddMMyyyyHHmmss form that getNodeDateValue
                                    // parses.
                                    val = ((DateTime)value).ToString("ddMMyyyyHHmmss");
                                }
                                else if (value is DateTime?)
                                {
                                    val = ((DateTime?)value).Value.ToString("ddMMyyyyHHmmss");
                                }
                                else
                                {
                                    // Any other type, an int included, ends the batch here; the
                                    // exception leaves the using blocks before Commit, so the rows
                                    // written so far are not committed.
                                    throw new Exception("Error #020102062015: Unknown type.");
                                }

                                // The memory value is set before its row is written, so readers
                                // see it while the transaction is still open.
                                lock (cacheLevel2)
                                {
                                    if (!cacheLevel2.ContainsKey(serial))
                                    {
                                        cacheLevel2[serial] = new Dictionary<string, string>();
                                    }
                                    cacheLevel2[serial][key] = val;
                                }

                                var param1 = cmd.CreateParameter();
                                param1.ParameterName = "@1";
                                param1.Value = serial;
                                cmd.Parameters.Add(param1);

                                var param2 = cmd.CreateParameter();
                                param2.ParameterName = "@2";
                                param2.Value = key;
                                cmd.Parameters.Add(param2);

                                var param3 = cmd.CreateParameter();
                                param3.ParameterName = "@3";
                                param3.Value = val;
                                cmd.Parameters.Add(param3);

                                cmd.ExecuteNonQuery();
                            }
                        }

                        //Done, commit
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Stores a date as ddMMyyyyHHmmss text through the string overload.
        /// </summary>
        public void setNodeValue(int serialNumber, string key, DateTime value)
        {
            setNodeValue(serialNumber, key, value.ToString("ddMMyyyyHHmmss"));
        }
        /// <summary>
        /// A null date is stored as "", which getNodeDateValue reads back as null.
        /// </summary>
        public void setNodeValue(int serialNumber, string key, DateTime? value)
        {
            if (!value.HasValue)
            {
                setNodeValue(serialNumber, key, "");
                return;
            }
            setNodeValue(serialNumber, key, value.Value.ToString("ddMMyyyyHHmmss"));
        }
        /// <summary>
        /// Updates the memory cache at once, so a following getNodeValue returns the new value, and
        /// hands the table write to a new background thread. The call returns before the row is
        /// written.
        /// </summary>
        public void setNodeValue(int serialNumber, string key, string value)
        {
            lock (cacheLevel2)
            {
                if (!cacheLevel2.ContainsKey(serialNumber))
                {
                    cacheLevel2[serialNumber] = new Dictionary<string, string>();
                }
                cacheLevel2[serialNumber][key] = value;
            }

            // One thread per call. Each takes CacheTableLock, so table writes never overlap with
            // each other or with getNodeValue's query.
            new Thread(delegate()
            {
                // Writers queue on the table lock one after another, in no fixed order, so each
                // writes the newest value the memory cache holds for the key.
                lock (CacheTableLock)
                {
                    lock (cacheLevel2)
                    {
                        // The value captured at call time is replaced by the current cached one:
                        // if calls set A and then B before either thread runs, both threads write
                        // B. If DeleteAll cleared the cache meanwhile, the captured value is
                        // written.
                        if (cacheLevel2.ContainsKey(serialNumber) && cacheLevel2[serialNumber].ContainsKey(key))
                        {
                            value = cacheLevel2[serialNumber][key];
                        }
                    }

                    using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, @2, @3)"))
                    {
                        cmd.Connection = getConnection();

                        var param1 = cmd.CreateParameter();
                        param1.ParameterName = "@1";
                        param1.Value = serialNumber;
                        cmd.Parameters.Add(param1);

                        var param2 = cmd.CreateParameter();
                        param2.ParameterName = "@2";
                        param2.Value = key;
                        cmd.Parameters.Add(param2);

                        var param3 = cmd.CreateParameter();
                        param3.ParameterName = "@3";
                        param3.Value = value;
                        cmd.Parameters.Add(param3);

                        cmd.ExecuteNonQuery();
                    }
                }
            }){IsBackground=true}.Start();
        }
        /// <summary>
        /// Stores a long as its text, e.g. 42 becomes "42", which getNodeLongValue parses back.
        /// </summary>
        public void setNodeValue(int serialNumber, string key, long value)
        {
            setNodeValue(serialNumber, key, value.ToString());
        }
        /// <summary>
        /// Stores "True" or "False", the forms getNodeBoolValue accepts.
        /// </summary>
        public void setNodeValue(int serialNumber, string key, bool value)
        {
            setNodeValue(serialNumber, key, value ? "True" : "False");
        }

        /// <summary>
        /// Returns one page's bytes, or null when neither the page cache nor the Pages table has
        /// it. A cache hit returns the stored array itself. A row read from the table is not added
        /// to the cache; only setPages fills it.
        /// </summary>
        public byte[] getPage(int serialNumber, string logid, int pageNumber)
        {
            byte[] returnVal = null;

            // The page cache is changed under PagesTableLock, so it is read under it too.
            lock (PagesTableLock)
            {
                // Each level is checked for presence and for null, since deleteAllLogs(int) leaves
                // a node's entry null.
                if (cacheLevel2Pages != null &&
                    cacheLevel2Pages.ContainsKey(serialNumber) &&
                    cacheLevel2Pages[serialNumber] != null &&
                    cacheLevel2Pages[serialNumber].ContainsKey(logid) && 
                    cacheLevel2Pages[serialNumber][logid] != null &&
                    cacheLevel2Pages[serialNumber][logid].ContainsKey(pageNumber))
                {
                    return cacheLevel2Pages[serialNumber][logid][pageNumber];
                }

                // Reached on a cache miss. The lock stays held during the query, so no setPages or
                // page delete runs between the miss and the read.
                using (var cmd = new SQLiteCommand("SELECT data FROM Pages WHERE nodeserial == @1 AND pagenum == @2 AND logid == @3"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    var param2 = cmd.CreateParameter();
                    param2.ParameterName = "@2";
                    param2.Value = pageNumber;
                    cmd.Parameters.Add(param2);

                    var param3 = cmd.CreateParameter();
                    param3.ParameterName = "@3";
                    param3.Value = logid;
                    cmd.Parameters.Add(param3);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The data column holds a BLOB, read back as a byte array; the key
                            // lets at most one row match.
                            returnVal = (byte[])reader.GetValue(0);
                            break;
                        }
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Saves pages given as four parallel lists, where entry i of each list describes one page.
        /// E.g. serials [7, 7], log ids ["A", "A"], pages [0, 1] and two byte arrays write pages 0
        /// and 1 of log A for node 7. All rows go in one transaction, and each page is also put in
        /// the page cache.
        /// </summary>
        public void setPages(List<int> serialNumber, List<string> logid, List<int> pageNumber, List<byte[]> pageData)
        {
            // All four lists must have the same count; any mismatch throws before anything is
            // written. A null list throws when its Count is read.
            if (serialNumber.Count != logid.Count)
            {
                throw new Exception("Wrong parameters");
            }
            if (logid.Count != pageNumber.Count)
            {
                throw new Exception("Wrong parameters");
            }
            if (pageNumber.Count != pageData.Count)
            {
                throw new Exception("Wrong parameters");
            }

            var connection = getConnection();
            lock (PagesTableLock)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    //Start a transaction
                    using (var trans = connection.BeginTransaction())
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO Pages (nodeserial, pagenum, logid, data) VALUES (@1, @2, @3, @4)";

                        // Each row replaces any stored page with the same node, page number and
                        // log id, which together form the Pages key.
                        for (int i = 0; i < serialNumber.Count; i++)
                        {
                            cmd.Parameters.Clear();

                            var param1 = cmd.CreateParameter();
                            param1.ParameterName = "@1";
                            param1.Value = serialNumber[i];
                            cmd.Parameters.Add(param1);

                            var param2 = cmd.CreateParameter();
                            param2.ParameterName = "@2";
                            param2.Value = pageNumber[i];
                            cmd.Parameters.Add(param2);

                            var param3 = cmd.CreateParameter();
                            param3.ParameterName = "@3";
                            param3.Value = logid[i];
                            cmd.Parameters.Add(param3);

                            var param4 = cmd.CreateParameter();
                            param4.ParameterName = "@4";
                            param4.Value = pageData[i];
                            cmd.Parameters.Add(param4);

                            cmd.ExecuteNonQuery();

                            //Store page to level 2
                            if (cacheLevel2Pages == null)
                            {
                                cacheLevel2Pages = new Dictionary<int, Dictionary<string, Dictionary<int, byte[]>>>();
                            }
                            if (!cacheLevel2Pages.ContainsKey(serialNumber[i]))
                            {
                                cacheLevel2Pages[serialNumber[i]] = new Dictionary<string, Dictionary<int, byte[]>>();
                            }
                            if (cacheLevel2Pages[serialNumber[i]] == null)
                            {
                                cacheLevel2Pages[serialNumber[i]] = new Dictionary<string, Dictionary<int, byte[]>>();
                            }
                            if (!cacheLevel2Pages[serialNumber[i]].ContainsKey(logid[i]))
                            {
                                cacheLevel2Pages[serialNumber[i]][logid[i]] = new Dictionary<int, byte[]>();
                            }
                            // The caller's array itself goes into the cache right after its row is
                            // inserted, so a later getPage returns this same array. Then a "Dummy"
                            // Logs row with an empty value is written for the node and log through
                            // the same shared connection, which lets isLogExist and _getLogs find
                            // the log.
                            cacheLevel2Pages[serialNumber[i]][logid[i]][pageNumber[i]] = pageData[i];

                            //Set this nodes parameter in logs
                            setLogsParameter(serialNumber[i], logid[i], "Dummy", "");
                        }

                        //Done, commit
                        trans.Commit();
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns one log parameter's text, or defaultValue, null unless given, when no row
        /// matches the node, log id and name.
        /// </summary>
        public string getLogsParameter(int serialNumber, string logid, string parameter, string defaultValue = null)
        {
            string returnVal = defaultValue;

            using (var cmd = new SQLiteCommand("SELECT value FROM Logs WHERE nodeserial == @1 AND logid == @2 AND name == @3"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = logid;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = parameter;
                cmd.Parameters.Add(param3);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        returnVal = (string)reader.GetValue(0);
                        break;
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Adds or replaces a log parameter; Logs is keyed on node, log id and name, so one value
        /// is kept per name.
        /// </summary>
        public void setLogsParameter(int serialNumber, string logid, string parameter, string value)
        {
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO Logs (nodeserial, logid, name, value) VALUES (@1, @2, @3, @4)"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = logid;
                cmd.Parameters.Add(param2);

                var param3 = cmd.CreateParameter();
                param3.ParameterName = "@3";
                param3.Value = parameter;
                cmd.Parameters.Add(param3);

                var param4 = cmd.CreateParameter();
                param4.ParameterName = "@4";
                param4.Value = value;
                cmd.Parameters.Add(param4);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Yields the page numbers stored for one log in ascending order. As an iterator it takes
        /// PagesTableLock only when enumeration starts and holds it until enumeration ends or the
        /// enumerator is disposed, so other page methods wait meanwhile.
        /// </summary>
        public IEnumerable<int> _getLogsPages(int serialNumber, string logId)
        {
            lock (PagesTableLock)
            {
                using (var cmd = new SQLiteCommand("SELECT pagenum FROM Pages WHERE nodeserial == @1 AND logid == @2 ORDER BY pagenum"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    var param2 = cmd.CreateParameter();
                    param2.ParameterName = "@2";
                    param2.Value = logId;
                    cmd.Parameters.Add(param2);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            yield return reader.GetInt32(0);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// True when Logs has any row for the node and log id, such as the "Dummy" row setPages
        /// writes; Pages is not checked.
        /// </summary>
        public bool isLogExist(int serialNumber, string logID)
        {
            using (var cmd = new SQLiteCommand("SELECT logid FROM Logs WHERE nodeserial == @1 AND logid == @2"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = logID;
                cmd.Parameters.Add(param2);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Yields each distinct log id recorded in Logs for a node, in text order; no lock is
        /// taken.
        /// </summary>
        public IEnumerable<string> _getLogs(int serialNumber)
        {
            using (var cmd = new SQLiteCommand("SELECT DISTINCT logid FROM Logs WHERE nodeserial == @1 ORDER BY logid"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader.GetString(0);
                    }
                }
            }
        }
        
        /// <summary>
        /// Like _getLogs, but reads log ids from Pages, so it lists only logs that still have
        /// pages; it holds PagesTableLock while enumerating.
        /// </summary>
        public IEnumerable<string> _getLogsFromPages(int serialNumber)
        {
            lock (PagesTableLock)
            {
                using (var cmd = new SQLiteCommand("SELECT DISTINCT logid FROM Pages WHERE nodeserial == @1 ORDER BY logid"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            yield return reader.GetString(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every node serial with at least one stored page; with no ORDER BY the order is
        /// not fixed.
        /// </summary>
        public List<int> GetNodesComplete()
        {
            var returnVal = new List<int>();
            lock (PagesTableLock)
            {
                using (var cmd = new SQLiteCommand("SELECT DISTINCT nodeserial FROM Pages"))
                {
                    cmd.Connection = getConnection();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            returnVal.Add(reader.GetInt32(0));
                        }
                    }
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Marks a node inactive by storing 'active' = 0 in Cache; the row stays, and so do the
        /// node's other settings. The table is written directly and cacheLevel2 is left as it is.
        /// </summary>
        public void removeNode(int serial)
        {
            lock (NodesLock)
            {
                using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, 'active', 0)"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serial;
                    cmd.Parameters.Add(param1);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Marks a node active with 'active' = 1, replacing an earlier 0; like removeNode it writes
        /// only the table.
        /// </summary>
        public void addNode(int serial)
        {
            lock (NodesLock)
            {
                using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO Cache (nodeserial, name, value) VALUES (@1, 'active', 1)"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serial;
                    cmd.Parameters.Add(param1);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns serials whose 'active' row compares equal to 1, such as nodes last passed to
        /// addNode.
        /// </summary>
        public List<int> GetAllNodes()
        {
            var returnVal = new List<int>();
            lock (NodesLock)
            {
                using (var cmd = new SQLiteCommand("SELECT DISTINCT nodeserial FROM Cache WHERE name == 'active' AND value == 1"))
                {
                    cmd.Connection = getConnection();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            returnVal.Add(reader.GetInt32(0));
                        }
                    }
                }
            }
            return returnVal;
        }
        
        /// <summary>
        /// Empties Logs and Pages for every node and clears the whole page cache; node settings,
        /// events and export counts stay.
        /// </summary>
        public void deleteAllLogs()
        {
            //Level 1 delete
            using (var cmd = new SQLiteCommand("DELETE FROM Logs"))
            {
                cmd.Connection = getConnection();
                cmd.ExecuteNonQuery();
            }
            {
                // The Logs delete above runs without this lock; the Pages delete and the cache
                // clear share it, so getPage cannot find cached pages the table no longer has.
                lock (PagesTableLock)
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM Pages"))
                    {
                        cmd.Connection = getConnection();
                        cmd.ExecuteNonQuery();
                    }

                    cacheLevel2Pages.Clear();
                }
            }
        }

        /// <summary>
        /// Deletes one node's logs and pages. The node's page-cache entry is set to null rather
        /// than removed, which is why page readers test each level for null.
        /// </summary>
        public void deleteAllLogs(int serialNumber)
        {
            //Level 1 delete
            using (var cmd = new SQLiteCommand("DELETE FROM Logs WHERE nodeserial == @1"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                cmd.ExecuteNonQuery();
            }
            {
                lock (PagesTableLock)
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM Pages WHERE nodeserial == @1"))
                    {
                        cmd.Connection = getConnection();

                        var param1 = cmd.CreateParameter();
                        param1.ParameterName = "@1";
                        param1.Value = serialNumber;
                        cmd.Parameters.Add(param1);

                        cmd.ExecuteNonQuery();
                    }

                    // The entry is set even when the node had no cached pages, leaving a null
                    // entry; setPages replaces a null entry with a new map.
                    cacheLevel2Pages[serialNumber] = null;
                }
            }
        }

        /// <summary>
        /// Deletes one log of one node from Logs and Pages, and drops that log's pages from the
        /// cache.
        /// </summary>
        public void deleteLogs(int serialNumber, string logId)
        {
            //Level 1 delete
            using (var cmd = new SQLiteCommand("DELETE FROM Logs WHERE nodeserial == @1 AND logid == @2"))
            {
                cmd.Connection = getConnection();

                var param1 = cmd.CreateParameter();
                param1.ParameterName = "@1";
                param1.Value = serialNumber;
                cmd.Parameters.Add(param1);

                var param2 = cmd.CreateParameter();
                param2.ParameterName = "@2";
                param2.Value = logId;
                cmd.Parameters.Add(param2);

                cmd.ExecuteNonQuery();
            }
            {
                lock (PagesTableLock)
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM Pages WHERE nodeserial == @1 AND logid == @2"))
                    {
                        cmd.Connection = getConnection();

                        var param1 = cmd.CreateParameter();
                        param1.ParameterName = "@1";
                        param1.Value = serialNumber;
                        cmd.Parameters.Add(param1);

                        var param2 = cmd.CreateParameter();
                        param2.ParameterName = "@2";
                        param2.Value = logId;
                        cmd.Parameters.Add(param2);

                        cmd.ExecuteNonQuery();
                    }

                    // Skips the cache step when the node has no entry or a null one, as
                    // deleteAllLogs(int) can leave.
                    if (cacheLevel2Pages != null &&
                        cacheLevel2Pages.ContainsKey(serialNumber) &&
                        cacheLevel2Pages[serialNumber] != null &&
                        cacheLevel2Pages[serialNumber].ContainsKey(logId))
                    {
                        cacheLevel2Pages[serialNumber].Remove(logId);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a single page row and its cached copy. The log's Logs rows, "Dummy" included,
        /// stay, so isLogExist still reports the log.
        /// </summary>
        public void deleteLogPage(int serialNumber, string logId, int pageNumber)
        {
            //Level 1 delete
            lock (PagesTableLock)
            {
                using (var cmd = new SQLiteCommand("DELETE FROM Pages WHERE nodeserial == @1 AND logid == @2 AND pagenum == @3"))
                {
                    cmd.Connection = getConnection();

                    var param1 = cmd.CreateParameter();
                    param1.ParameterName = "@1";
                    param1.Value = serialNumber;
                    cmd.Parameters.Add(param1);

                    var param2 = cmd.CreateParameter();
                    param2.ParameterName = "@2";
                    param2.Value = logId;
                    cmd.Parameters.Add(param2);

                    var param3 = cmd.CreateParameter();
                    param3.ParameterName = "@3";
                    param3.Value = pageNumber;
                    cmd.Parameters.Add(param3);

                    cmd.ExecuteNonQuery();
                }

                // The page is removed from memory only when the node and log maps exist; removing
                // a page number not in the map does nothing.
                if (cacheLevel2Pages != null &&
                    cacheLevel2Pages.ContainsKey(serialNumber) &&
                    cacheLevel2Pages[serialNumber] != null &&
                    cacheLevel2Pages[serialNumber].ContainsKey(logId))
                {
                    cacheLevel2Pages[serialNumber][logId].Remove(pageNumber);
                }
            }
        }

    }
}
