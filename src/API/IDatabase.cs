/*
 * Declares the storage operations, grouped by the key each one uses. Node settings are keyed by
 * serial number and key name, with one setter overload per stored type and a typed getter for
 * each. Log pages are keyed by serial, log id and page number, and log parameters by serial, log
 * id and parameter name. Gateways are keyed by MAC, and export progress by destination system,
 * serial, log id and page.
 */
using System;
using System.Collections.Generic;

namespace TempReport.API
{
    /// <summary>
    /// The store a program keeps node settings, log pages, log metadata, node events, gateways and
    /// export progress in.
    /// </summary>
    public interface IDatabase
    {
        int getLogPageExportedValue(string destinationSystem, int serialNumber, string logid, int pageNumber);
        void setLogPageExportedValue(string destinationSystem, int serialNumber, string logid, int pageNumber, int amountOfMeasurements);
        IEnumerable<GatewayInfo> getGateways();
        void deleteGateway(string mac);
        void updateGatewayInfo(string mac, string name, string ipaddress);
        void DeleteAll();
        IEnumerable<NodeEvent> getNodeEvents();
        void addNodeEvent(int serialNumber, string eventName, DateTime eventTime, string eventData);
        bool getNodeBoolValue(int serialNumber, string key);
        DateTime? getNodeDateValue(int serialNumber, string key);
        string getNodeValue(int serialNumber, string key);
        List<string> getNodeValueNames(int serialNumber);
        long getNodeLongValue(int serialNumber, string key);
        void setNodeValues(Dictionary<int, Dictionary<string, object>> values);
        void setNodeValue(int serialNumber, string key, DateTime value);
        void setNodeValue(int serialNumber, string key, DateTime? value);
        void setNodeValue(int serialNumber, string key, string value);
        void setNodeValue(int serialNumber, string key, long value);
        void setNodeValue(int serialNumber, string key, bool value);
        byte[] getPage(int serialNumber, string logid, int pageNumber);
        /// <summary>
        /// The four lists are parallel: the entries at one index make one page, and SQLiteDatabase
        /// throws when their lengths differ.
        /// </summary>
        void setPages(List<int> serialNumber, List<string> logid, List<int> pageNumber, List<byte[]> pageData);
        /// <summary>
        /// defaultValue is what comes back when the parameter has never been set for that log.
        /// </summary>
        string getLogsParameter(int serialNumber, string logid, string parameter, string defaultValue = null);
        void setLogsParameter(int serialNumber, string logid, string parameter, string value);
        IEnumerable<int> _getLogsPages(int serialNumber, string logId);
        bool isLogExist(int serialNumber, string logID);
        IEnumerable<string> _getLogs(int serialNumber);
        IEnumerable<string> _getLogsFromPages(int serialNumber);
        /// <summary>
        /// In the tests, GetNodesComplete lists nodes that have stored pages, while GetAllNodes
        /// follows addNode and removeNode.
        /// </summary>
        List<int> GetNodesComplete();
        void removeNode(int serial);
        void addNode(int serial);
        List<int> GetAllNodes();
        void deleteAllLogs();
        void deleteAllLogs(int serialNumber);
        void deleteLogs(int serialNumber, string logId);
        void deleteLogPage(int serialNumber, string logId, int pageNumber);
    }
}
