// The library's example. It plays the host's part: client applications write their Run Info
// datasets for one well and run through the database stand-in in stubs/, and WellRunArbitrator
// merges them into the master dataset (empty Description).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Halliburton.INSITE.ClassAdi;

namespace Elneto.Example
{
    internal static class Program
    {
        private const string Server = "ExampleServer";
        private const string Well = "Example Well";
        private const string Run = "1";

        private static void Main()
        {
            // A variable with no ranking row is taken from the running process's own dataset.
            string self = Process.GetCurrentProcess().ProcessName;
            // The three ranked clients give MudWeight and BitSize different values, so each
            // printed master shows which client's value won for each variable.
            WriteClient("DrillRecords", "MudWeight", 10.2, "BitSize", 8.5);
            WriteClient("MudReport", "MudWeight", 10.4, "BitSize", 8.75);
            WriteClient("DataCenter", "MudWeight", 10.0, "BitSize", 9.0);
            // Remark is written only under the process's own name, so it reaches the master by the
            // rule stated above rather than by any ranking.
            WriteClient(self, "Remark", "written by " + self);

            WellRunArbitrator arbitrator = new WellRunArbitrator();
            // Arbitrate and DeleteVariables are static; the instance is passed to Show only for
            // its GetHierarchy calls. Each step is printed against the master as the earlier steps
            // left it, so reordering these calls changes every later printout.
            Show(arbitrator, "Arbitrate", WellRunArbitrator.Arbitrate(Server, Well, Run));
            Show(arbitrator, "SetTopDog(MudWeight, DataCenter)", arbitrator.SetTopDog(Server, Well, Run, "MudWeight", WellRunWriter.DataCenter));
            Show(arbitrator, "ResumeDefaultArbitration(MudWeight)", arbitrator.ResumeDefaultArbitration(Server, Well, Run, "MudWeight"));
            Show(arbitrator, "DeleteVariables(MudReport, MudWeight)", WellRunArbitrator.DeleteVariables("MudReport", Server, Well, Run, new List<string> { "MudWeight" }));

            Console.WriteLine("Client names:");
            foreach (WellRunWriter writer in Enum.GetValues(typeof(WellRunWriter)))
            {
                Console.WriteLine("  {0}: {1}", writer, WellRunArbitrator.UserName(writer));
            }
        }

        /// <summary>
        /// Writes one client's Run Info dataset as that client application would: names and values
        /// in pairs.
        /// </summary>
        private static void WriteClient(string client, params object[] namesAndValues)
        {
            // Each call opens its own connection. The datasets it writes stay on the server after
            // disposal, which is how Arbitrate and Show later find them.
            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(Server);
                // The client's name goes into Description, and Well and Run pick the well run.
                // Create_Read_Write lets Open create the dataset when it is missing.
                using (AdiDataSet dataSet = new AdiDataSet(adi, new AdiBasePrimaryKey(Well, Run, "Run Info", client), AdiRecord.OpenMode.Create_Read_Write))
                {
                    dataSet.Open();
                    using (AdiBagData bag = new AdiBagData(dataSet, AdiRecord.OpenMode.DirectAdd))
                    {
                        List<string> names = new List<string>();
                        // Names sit at even indexes and values at odd ones: ("MudWeight", 10.2,
                        // "BitSize", 8.5) gives the names [MudWeight, BitSize].
                        for (int x = 0; x < namesAndValues.Length; x += 2)
                        {
                            names.Add((string)namesAndValues[x]);
                        }
                        // The variables are declared before Open and AllocateBitFieldArray, so
                        // that index x below refers to the x-th name.
                        bag.AddVariables(names);
                        bag.Open();
                        bag.AllocateBitFieldArray(1);
                        for (int x = 0; x < names.Count; x++)
                        {
                            // Index x pairs with namesAndValues[2x+1]; for x = 1 that is element
                            // 3, the value after the second name. The record index is 0, the one
                            // record allocated above.
                            bag.PutVariantValue(namesAndValues[2 * x + 1], x, 0);
                        }
                        // The put values reach the dataset only here; without Write nothing is
                        // stored.
                        bag.Write();
                    }
                }
            }
        }

        /// <summary>
        /// Prints done or failed for the step, then every variable of the master (the Run Info
        /// dataset with empty Description), then the MudWeight and BitSize rankings.
        /// </summary>
        private static void Show(WellRunArbitrator arbitrator, string step, bool result)
        {
            Console.WriteLine("{0}: {1}", step, result ? "done" : "failed");
            Console.Write("  master:");
            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(Server);
                // Only Create_Read_Write creates a missing dataset on Open. With Isam, a master
                // that does not exist yet leaves Read with nothing, and no variables are printed.
                using (AdiDataSet master = new AdiDataSet(adi, new AdiBasePrimaryKey(Well, Run, "Run Info", ""), AdiRecord.OpenMode.Isam))
                {
                    master.Open();
                    using (AdiEditBagData bag = new AdiEditBagData(master, AdiRecord.OpenMode.AnyAccess))
                    {
                        bag.Open();
                        bag.Read();
                        for (int x = 0; x < bag.VariableList.Count; x++)
                        {
                            object value = null;
                            bag.GetVariantValue(ref value, x, 0);
                            Console.Write(" {0}={1}", bag.VariableList[x].Name, value);
                        }
                    }
                }
            }
            Console.WriteLine();
            foreach (string varName in new string[] { "MudWeight", "BitSize" })
            {
                // GetHierarchy sets arbitrationOn through ref, and a false result is printed as
                // "(pinned)".
                bool arbitrationOn = true;
                List<WellRunWriter> ranking = arbitrator.GetHierarchy(Server, Well, Run, varName, ref arbitrationOn);
                Console.WriteLine("  {0} ranking{1}: {2}", varName, arbitrationOn ? "" : " (pinned)", string.Join(", ", ranking));
            }
        }
    }
}
