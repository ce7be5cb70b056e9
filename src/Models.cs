/*
 * Plain data types that Api deserializes server JSON into; property names match the JSON keys.
 * Keys missing from a reply leave the defaults of zero, false or null, including null lists.
 */
using System.Collections.Generic;

namespace SpareClient {
    /// <summary>
    /// One inventory row. perMachine and cycle are strings, so whatever the server sends for them
    /// is kept as text, while warn and stock must deserialize as whole numbers.
    /// </summary>
    public class Part {
        public int id { get; set; }
        public string cat { get; set; }
        public string model { get; set; }
        public string subsystem { get; set; }
        public string location { get; set; }
        public string component { get; set; }
        public string part { get; set; }
        public string spec { get; set; }
        public string unit { get; set; }
        public string perMachine { get; set; }
        public string cycle { get; set; }
        public string note { get; set; }
        public int warn { get; set; }
        public int stock { get; set; }
    }
    public class PartsResp {
        public bool ok { get; set; }
        public string msg { get; set; }
        public List<Part> parts { get; set; }
    }
    /// <summary>
    /// A reduced set of Part fields, carried in StatsResp.lowList.
    /// </summary>
    public class LowItem {
        public int id { get; set; }
        public string part { get; set; }
        public string spec { get; set; }
        public string component { get; set; }
        public string location { get; set; }
        public int stock { get; set; }
        public int warn { get; set; }
    }
    public class StatsResp {
        public bool ok { get; set; }
        public int total { get; set; }
        public int stockSum { get; set; }
        public int low { get; set; }
        public int todayCnt { get; set; }
        public int todayQty { get; set; }
        public List<LowItem> lowList { get; set; }
        /// <summary>
        /// Kept as the server's text; no date parsing happens here.
        /// </summary>
        public string serverTime { get; set; }
    }
    public class LogEntry {
        public string time { get; set; }
        public string u { get; set; }
        public string name { get; set; }
        public int partId { get; set; }
        public string part { get; set; }
        public string spec { get; set; }
        public string action { get; set; }
        public int qty { get; set; }
        public int after { get; set; }
        public string remark { get; set; }
    }
    public class LogsResp {
        public bool ok { get; set; }
        public string msg { get; set; }
        public List<LogEntry> rows { get; set; }
        public int total { get; set; }
        public int page { get; set; }
        public int size { get; set; }
    }
    public class UserRow {
        public string u { get; set; }
        public string name { get; set; }
        public string role { get; set; }
        public bool active { get; set; }
    }
    public class UsersResp {
        public bool ok { get; set; }
        public string msg { get; set; }
        public List<UserRow> users { get; set; }
    }
    /// <summary>
    /// Shared result type for every Post&lt;Resp&gt; call in Api, from Login to Pwd. Each reply
    /// fills only the fields it carries, and the rest keep their defaults.
    /// </summary>
    public class Resp {
        public bool ok { get; set; }
        public string msg { get; set; }
        public int after { get; set; }
        public string u { get; set; }
        public string name { get; set; }
        public string role { get; set; }
    }
}
