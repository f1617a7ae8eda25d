/*
 * Holds the per-variable ranking of client writers. WellRunHierarchy can fill itself from the
 * ClientHierarchy table of the same Access database WellRunArbitrator uses, turning each row into
 * a HierarchyEntry whose ClientPeckingOrder lists writers from highest to lowest rank. An empty
 * instance serves as the target that WellRunArbitrator fills with pinned entries.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;

namespace Elneto
{
    /// <summary>
    /// One row of the ranking: the variable name and Record it applies to, its place in the
    /// DataCenter display, and the ordered writers. The constructor stores the given list itself,
    /// not a copy.
    /// </summary>
    public class HierarchyEntry
    {
        private string _tabInDataCenter;
        private string _nameInDataCenter;
        private string _variableName;
        private Record _record;
        private List<WellRunWriter> _clientPeckingOrder = new List<WellRunWriter>();

        public string TabInDataCenter {get { return _tabInDataCenter; } set { _tabInDataCenter = value; }}
        public string NameInDataCenter {get { return _nameInDataCenter; } set { _nameInDataCenter = value; }}
        public string VariableName {get { return _variableName; } set { _variableName = value; }}
        public Record Record {get { return _record; } set { _record = value; }}
        public List<WellRunWriter> ClientPeckingOrder { get { return _clientPeckingOrder; } set { _clientPeckingOrder = value; } }

        public HierarchyEntry(string tabInDataCenter, string nameInDataCenter, string variableName, Record record, List<WellRunWriter> clientPeckingOrder)
        {
            _tabInDataCenter = tabInDataCenter;
            _nameInDataCenter = nameInDataCenter;
            _variableName = variableName;
            _record = record;
            _clientPeckingOrder = clientPeckingOrder;
        }
    }

    public class WellRunHierarchy
    {
        private List<HierarchyEntry> _hierarchy = new List<HierarchyEntry>();

        public List<HierarchyEntry> Hierarchy { get { return _hierarchy; } set { _hierarchy = value; } }

        /// <summary>
        /// Passing false gives an empty list, used when building a combined hierarchy.
        /// </summary>
        public WellRunHierarchy(bool loadDefaults)
        {
            if (loadDefaults)
            {
                LoadDefaultHierarchy();
            }
        }

        /// <summary>
        /// Each row supplies tab, display name, record and variable in columns 0 to 3, then ten
        /// writer columns, 4 to 13. Blank writer cells are skipped, including database nulls that
        /// ToString turns into empty strings. An unknown writer name drops that row only. An
        /// unknown record name throws outside the inner try, ending the load with the rows read so
        /// far.
        /// </summary>
        private void LoadDefaultHierarchy()
        {
            try
            {
                using (OleDbConnection cnn = new OleDbConnection())
                {
                    string path = WellRunArbitrator.GetInsitePath() + "\\Programs\\DataCenter\\AutoPopulationClientsAndHierarchy.mdb";
                    cnn.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data source= " + path;
                    cnn.Open();
                    OleDbCommand myCommand = new OleDbCommand("select * from ClientHierarchy", cnn);
                    OleDbDataReader reader = myCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        string tabName = reader.GetValue(0).ToString();
                        string dataNameInDataCenter = reader.GetValue(1).ToString();
                        string recordName = reader.GetValue(2).ToString();
                        Record record = (Record)Enum.Parse(typeof(Record), recordName);
                        string varName = reader.GetValue(3).ToString();
                        string[] clients = new string[10];
                        for (int x = 0; x < 10; x++)
                        {
                            clients[x] = reader.GetValue(x + 4).ToString();
                        }
                        try
                        {
                            List<WellRunWriter> prec = new List<WellRunWriter>();
                            foreach (string s in clients)
                            {
                                if (s != null && s != string.Empty)
                                {
                                    WellRunWriter writer = (WellRunWriter)Enum.Parse(typeof(WellRunWriter), s);
                                    prec.Add(writer);
                                }
                            }

                            _hierarchy.Add(new HierarchyEntry(tabName, dataNameInDataCenter, varName, record, prec));
                        }
                        catch (Exception)
                        {
                            Trace.TraceError("there is an entry in AutoPopulationClientsAndHierarchy.mdb that has no corresponding enumerated type");
                        }
                    }
                    cnn.Close();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Problems loading mdb. {0} {1}", e.Message, e.StackTrace));
            }
        }
    }
}
