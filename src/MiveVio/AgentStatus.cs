/*
 * Loads the agent's status snapshot from agent_status.json in the data folder into plain fields, a
 * terminal list, a problem map and a list of queued quote files. Read returns null when the file
 * is missing, unreadable or not a JSON object. Absent keys become empty strings or zero through
 * the Json helpers, and absent arrays leave the collections empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MiveVio
{
    /// <summary>Состояние программы связи: его пишет агент в Data\agent_status.json (через .tmp).</summary>
    internal class AgentStatus
    {
        /// <summary>Файл котировок: State ok, "" - в порядке, miss - не найден; At = 0 - ещё не обновлялся.</summary>
        public class QFile
        {
            public string Symbol = "", State = "", Err = "", Path = "";
            /// <summary>
            /// Also 0 when the key is missing or cannot be converted, because Json.Long turns such
            /// failures into 0.
            /// </summary>
            public long At;
        }

        public int Pid;
        public string Server = "", Error = "";
        public long Timestamp;
        public List<string> Terminals = new List<string>();
        public Dictionary<string, string> Problems = new Dictionary<string, string>();
        public List<QFile> QueuedFiles = new List<QFile>();

        public static AgentStatus Read()
        {
            try
            {
                var o = Json.Parse(File.ReadAllText(Path.Combine(Paths.Data, "agent_status.json"), Encoding.UTF8)) as Dictionary<string, object>;
                if (o == null) return null;
                // Missing scalar keys give "" or 0, so pid and timestamp read as 0 when the agent
                // has not written them.
                var s = new AgentStatus { Pid = (int)Json.Long(o, "pid"), Server = Json.Str(o, "server"), Error = Json.Str(o, "error"), Timestamp = Json.Long(o, "timestamp") };
                var terms = Json.Get(o, "terminals") as object[];
                if (terms != null) foreach (var t in terms) s.Terminals.Add(Convert.ToString(t));
                var probs = Json.Get(o, "problems") as Dictionary<string, object>;
                // Each problem value is converted to text whatever its JSON type; a null value
                // becomes an empty string.
                if (probs != null) foreach (var p in probs) s.Problems[p.Key] = Convert.ToString(p.Value);
                var files = Json.Get(o, "queued_files") as object[];
                if (files != null)
                    foreach (var f in files)
                    {
                        // Array items that are not JSON objects are skipped, so one bad item does
                        // not fail the whole read.
                        var q = f as Dictionary<string, object>;
                        if (q != null) s.QueuedFiles.Add(new QFile { Symbol = Json.Str(q, "symbol"), At = Json.Long(q, "at"),
                            State = Json.Str(q, "state"), Err = Json.Str(q, "err"), Path = Json.Str(q, "path") });
                    }
                return s;
            }
            catch (Exception) { return null; }
        }
    }
}
