/*
 * Writes a node name, one log page and one gateway through IDatabase backed by SQLiteDatabase,
 * then reads them back and prints them. Pages are found by walking the node's log ids from
 * _getLogs, then each log's page numbers from _getLogsPages, and are fetched one at a time with
 * getPage.
 */
using System;
using System.Collections.Generic;
using TempReport.API;
using TempReportDBWindows;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            IDatabase db = new SQLiteDatabase();

            db.setNodeValue(1001, "name", "Freezer 1");
            // The four lists are parallel, and index 0 of each together describes the single page
            // stored here.
            db.setPages(new List<int> { 1001 }, new List<string> { "20261214080000" }, new List<int> { 0 }, new List<byte[]> { new byte[] { 1, 2, 3, 4 } });
            db.updateGatewayInfo("00:11:22:33:44:55", "Gateway 1", "127.0.0.1");

            Console.WriteLine("Node 1001 name: " + db.getNodeValue(1001, "name"));
            foreach (var logid in db._getLogs(1001))
            {
                foreach (var page in db._getLogsPages(1001, logid))
                {
                    Console.WriteLine("Log " + logid + " page " + page + ": " + BitConverter.ToString(db.getPage(1001, logid, page)));
                }
            }
            foreach (var gateway in db.getGateways())
            {
                Console.WriteLine("Gateway " + gateway.Mac + ": " + gateway.Name + " at " + gateway.IpAddress);
            }
        }
    }
}
