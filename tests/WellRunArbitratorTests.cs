/*
 * Tests WellRunArbitrator against the ClassAdi datasets. Each test writes client datasets with
 * WriteClient, calls arbitrator methods, and checks the master dataset (empty Description) or a
 * client's dataset through Bag. Both helpers open a fresh AdiDB on the test's server name, so data
 * carries from one call to the next only because datasets are kept per server. Each assertion
 * therefore sees the state left by every earlier call in the same test. RecordName picks the
 * record name from the run alias, so writer and reader address the same dataset.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Halliburton.INSITE.ClassAdi;
using Xunit;

namespace Elneto.Tests
{
    /// <summary>
    /// Each test uses a server of its own, so the datasets of one never reach another.
    /// </summary>
    public class WellRunArbitratorTests
    {
        private const string Well = "Test Well";
        private const string Run = "1";

        [Fact]
        public void ArbitrateBuildsMasterByRankingAndKeepsSkippedVariables()
        {
            const string server = "Arbitrate";
            WriteClient(server, Run, "DrillRecords", "MudWeight", 10.2, "BitSize", 8.5);
            WriteClient(server, Run, "MudReport", "MudWeight", 10.4, "BitSize", 8.75);

            // The winners differ by variable: MudWeight is expected from MudReport (10.4) and
            // BitSize from DrillRecords (8.5). This matches the default rankings checked in
            // RankingsAreReadFromDatabase, where MudReport leads for MudWeight and DrillRecords
            // for BitSize.
            Assert.True(WellRunArbitrator.Arbitrate(server, Well, Run));
            Assert.Equal(10.4, Bag(server, Run, "")["MudWeight"]);
            Assert.Equal(8.5, Bag(server, Run, "")["BitSize"]);

            // Both clients now change values, but MudWeight is listed in this call. The test
            // expects MudWeight to stay 10.4 rather than take MudReport's 11.0, while BitSize
            // becomes DrillRecords' 9.0, so the list names variables left as they are.
            WriteClient(server, Run, "MudReport", "MudWeight", 11.0, "BitSize", 8.75);
            WriteClient(server, Run, "DrillRecords", "MudWeight", 10.2, "BitSize", 9.0);
            Assert.True(WellRunArbitrator.Arbitrate(server, Well, Run, new List<string> { "MudWeight" }));
            Assert.Equal(10.4, Bag(server, Run, "")["MudWeight"]);
            Assert.Equal(9.0, Bag(server, Run, "")["BitSize"]);
        }

        [Fact]
        public void DeleteVariablesRemovesFromClientAndMasterUntilRearbitrated()
        {
            const string server = "DeleteVariables";
            WriteClient(server, Run, "DrillRecords", "MudWeight", 10.2, "BitSize", 8.5);
            WriteClient(server, Run, "MudReport", "MudWeight", 10.4);
            WellRunArbitrator.Arbitrate(server, Well, Run);

            // The test expects MudWeight to be gone from both MudReport's dataset and the master,
            // while the unrelated BitSize keeps 8.5.
            Assert.True(WellRunArbitrator.DeleteVariables("MudReport", server, Well, Run, new List<string> { "MudWeight" }, false));
            Assert.False(Bag(server, Run, "MudReport").ContainsKey("MudWeight"));
            Assert.False(Bag(server, Run, "").ContainsKey("MudWeight"));
            Assert.Equal(8.5, Bag(server, Run, "")["BitSize"]);

            // Rearbitration fills MudWeight again from DrillRecords' 10.2, the only client still
            // holding it.
            Assert.True(WellRunArbitrator.Arbitrate(server, Well, Run));
            Assert.Equal(10.2, Bag(server, Run, "")["MudWeight"]);
        }

        [Fact]
        public void SetTopDogPinsClient()
        {
            const string server = "SetTopDog";
            WriteClient(server, Run, "DrillRecords", "MudWeight", 10.2);
            WriteClient(server, Run, "MudReport", "MudWeight", 10.4);
            WellRunArbitrator arbitrator = new WellRunArbitrator();

            // The pin overrides the default order: the master takes DrillRecords' 10.2 although
            // MudReport leads by default. The expected ranking moves DrillRecords to the front and
            // keeps the rest in default order (MudReport, DrillRecords, DataCenter,
            // BatchProcessing becomes DrillRecords, MudReport, DataCenter, BatchProcessing).
            Assert.True(arbitrator.SetTopDog(server, Well, Run, "MudWeight", WellRunWriter.DrillRecords));
            Assert.Equal(10.2, Bag(server, Run, "")["MudWeight"]);
            bool arbitrationOn = true;
            Assert.Equal(new List<WellRunWriter> { WellRunWriter.DrillRecords, WellRunWriter.MudReport, WellRunWriter.DataCenter, WellRunWriter.BatchProcessing },
                arbitrator.GetHierarchy(server, Well, Run, "MudWeight", ref arbitrationOn));
            Assert.False(arbitrationOn);
        }

        [Fact]
        public void ResumeDefaultArbitrationRemovesPin()
        {
            const string server = "ResumeDefaultArbitration";
            WriteClient(server, Run, "DrillRecords", "MudWeight", 10.2);
            WriteClient(server, Run, "MudReport", "MudWeight", 10.4);
            WellRunArbitrator arbitrator = new WellRunArbitrator();
            arbitrator.SetTopDog(server, Well, Run, "MudWeight", WellRunWriter.DrillRecords);

            Assert.True(arbitrator.ResumeDefaultArbitration(server, Well, Run, "MudWeight"));
            Assert.Equal(10.4, Bag(server, Run, "")["MudWeight"]);
            // Starting from false shows that GetHierarchy sets the flag to true rather than
            // leaving it as passed.
            bool arbitrationOn = false;
            Assert.Equal(WellRunWriter.MudReport, arbitrator.GetHierarchy(server, Well, Run, "MudWeight", ref arbitrationOn)[0]);
            Assert.True(arbitrationOn);

            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(server);
                using (AdiDataSet master = new AdiDataSet(adi, new AdiBasePrimaryKey(Well, Run, "Run Info", ""), AdiRecord.OpenMode.Isam))
                {
                    Assert.True(master.Open());
                    // The entry is read in two steps: with length 0, Read only reports the type
                    // and size into bytes; the second call reads into a buffer of exactly that
                    // size. Reading the XML through to the end makes the test fail if the stored
                    // entry does not parse.
                    byte[] xml = new byte[0];
                    uint type = 0;
                    uint bytes = 0;
                    Assert.True(new AdiPrivateData(master).Read(DataCenterHierarchyMods.HierarchyModsDescription, ref xml, 0, 0, ref type, ref bytes));
                    xml = new byte[bytes];
                    Assert.True(new AdiPrivateData(master).Read(DataCenterHierarchyMods.HierarchyModsDescription, ref xml, bytes, 0, ref type, ref bytes));
                    XmlReader reader = XmlReader.Create(new MemoryStream(xml));
                    while (reader.Read())
                    {
                    }
                }
            }

            // An empty list plus a pin gives DrillRecords' 10.2. Listing MudWeight with no pins
            // then restores MudReport's 10.4, so the list names variables whose pin is dropped.
            Dictionary<string, WellRunWriter> pins = new Dictionary<string, WellRunWriter> { { "MudWeight", WellRunWriter.DrillRecords } };
            arbitrator.ResumeDefaultArbitrationAndSetTopDog(server, Well, Run, new List<string>(), pins, null, null, true);
            Assert.Equal(10.2, Bag(server, Run, "")["MudWeight"]);
            arbitrator.ResumeDefaultArbitrationAndSetTopDog(server, Well, Run, new List<string> { "MudWeight" }, new Dictionary<string, WellRunWriter>(), null, null, true);
            Assert.Equal(10.4, Bag(server, Run, "")["MudWeight"]);
        }

        [Fact]
        public void RankingsAreReadFromDatabase()
        {
            const string server = "Rankings";
            WellRunArbitrator arbitrator = new WellRunArbitrator();
            // A pin on BitSize is stored here without any client dataset being written. The checks
            // below then show the current and default rankings side by side.
            arbitrator.SetTopDog(server, Well, Run, "BitSize", WellRunWriter.GeometryEditor, false);

            bool arbitrationOn = true;
            Assert.Equal(new List<WellRunWriter> { WellRunWriter.MudReport, WellRunWriter.DrillRecords, WellRunWriter.DataCenter, WellRunWriter.BatchProcessing },
                arbitrator.GetDefaultHierarchy(server, Well, Run, "MudWeight", ref arbitrationOn));

            Dictionary<string, bool> arbitrationOnByVar = new Dictionary<string, bool>();
            Dictionary<string, List<WellRunWriter>> current, defaults;
            // The expected current BitSize ranking puts the pinned GeometryEditor first, while the
            // default keeps DrillRecords first, and a pinned variable reports false. MaxROP has no
            // pin and reports true. Unranked has no ranking at all, so its current entry is null.
            arbitrator.GetHierarchies(server, Well, Run, new List<string> { "BitSize", "MaxROP", "Unranked" }, ref arbitrationOnByVar, out current, out defaults);
            Assert.Equal(new List<WellRunWriter> { WellRunWriter.GeometryEditor, WellRunWriter.DrillRecords, WellRunWriter.DataCenter }, current["BitSize"]);
            Assert.Equal(new List<WellRunWriter> { WellRunWriter.DrillRecords, WellRunWriter.GeometryEditor, WellRunWriter.DataCenter }, defaults["BitSize"]);
            Assert.Equal(new List<WellRunWriter> { WellRunWriter.MaxActivity, WellRunWriter.BatchProcessing, WellRunWriter.DataCenter }, current["MaxROP"]);
            Assert.False(arbitrationOnByVar["BitSize"]);
            Assert.True(arbitrationOnByVar["MaxROP"]);
            Assert.Null(current["Unranked"]);
        }

        [Fact]
        public void UserNameGivesDisplayName()
        {
            Assert.Equal("Mud Report", WellRunArbitrator.UserName(WellRunWriter.MudReport));
            Assert.Equal("Pre-Well Job Packet", WellRunArbitrator.UserName(WellRunWriter.PWJP));
            Assert.Equal("Unknown App", WellRunArbitrator.UserName(WellRunWriter.UnknownApp));
        }

        [Fact]
        public void RunAliasZeroWritesWellInfo()
        {
            const string server = "WellLevel";
            // Run alias "0" addresses Well Info datasets through RecordName. PWJP's WellName "A-1"
            // is expected over DrillRecords' "A1", and RigName, held only by DrillRecords, passes
            // through.
            WriteClient(server, "0", "PWJP", "WellName", "A-1");
            WriteClient(server, "0", "DrillRecords", "WellName", "A1", "RigName", "Rig 7");
            WellRunArbitrator arbitrator = new WellRunArbitrator();

            Assert.True(WellRunArbitrator.Arbitrate(server, Well, "0"));
            Assert.Equal("A-1", Bag(server, "0", "")["WellName"]);
            Assert.Equal("Rig 7", Bag(server, "0", "")["RigName"]);

            Assert.True(arbitrator.SetTopDog(server, Well, "0", "WellName", WellRunWriter.DrillRecords));
            Assert.Equal("A1", Bag(server, "0", "")["WellName"]);
            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(server);
                // A null Description matches datasets of any client. The test expects that even
                // the pinning call on run 0 leaves no Run Info dataset under that run.
                Assert.Empty(adi.QueryPKMatches(new AdiBasePrimaryKey(Well, "0", "Run Info", null)));
            }
        }

        [Fact]
        public void UnrankedVariableComesOnlyFromRunningProcessAndIgnoresPins()
        {
            const string server = "Unranked";
            // The running test host's process name is used as a client, which is where an unranked
            // variable is expected to come from.
            string self = Process.GetCurrentProcess().ProcessName;
            WriteClient(server, Run, "DrillRecords", "Remark", "theirs", "Note", "theirs");
            WriteClient(server, Run, self, "Remark", "mine");
            WellRunArbitrator arbitrator = new WellRunArbitrator();

            // Remark has no ranking (GetHierarchy gives null below), so the pin to DrillRecords is
            // expected to have no effect: the master gets "mine". Note, held only by DrillRecords,
            // is not copied. Remark is also expected to be gone from the process's own dataset,
            // while DrillRecords' dataset stays untouched.
            Assert.True(arbitrator.SetTopDog(server, Well, Run, "Remark", WellRunWriter.DrillRecords));
            Assert.Equal("mine", Bag(server, Run, "")["Remark"]);
            Assert.False(Bag(server, Run, "").ContainsKey("Note"));
            Assert.False(Bag(server, Run, self).ContainsKey("Remark"));
            Assert.Equal("theirs", Bag(server, Run, "DrillRecords")["Remark"]);
            Assert.Equal("theirs", Bag(server, Run, "DrillRecords")["Note"]);
            bool arbitrationOn = true;
            Assert.Null(arbitrator.GetHierarchy(server, Well, Run, "Remark", ref arbitrationOn));
        }

        /// <summary>
        /// Run "0" is the well level, whose datasets are named Well Info. Every other run uses Run
        /// Info.
        /// </summary>
        private static string RecordName(string run)
        {
            return run == "0" ? "Well Info" : "Run Info";
        }

        /// <summary>
        /// Writes a client's dataset as the client application would: names and values in pairs.
        /// </summary>
        private static void WriteClient(string server, string run, string client, params object[] namesAndValues)
        {
            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(server);
                // Create_Read_Write makes Open create the client's dataset if it is missing. The
                // bag can be built before Open because it only looks at the dataset when its own
                // Open is called.
                using (AdiDataSet dataSet = new AdiDataSet(adi, new AdiBasePrimaryKey(Well, run, RecordName(run), client), AdiRecord.OpenMode.Create_Read_Write))
                using (AdiBagData bag = new AdiBagData(dataSet, AdiRecord.OpenMode.DirectAdd))
                {
                    Assert.True(dataSet.Open());
                    List<string> names = new List<string>();
                    for (int x = 0; x < namesAndValues.Length; x += 2)
                    {
                        names.Add((string)namesAndValues[x]);
                    }
                    // Names are declared before Open and before values are put, so that index x in
                    // PutVariantValue refers to names[x].
                    bag.AddVariables(names);
                    Assert.True(bag.Open());
                    bag.AllocateBitFieldArray(1);
                    for (int x = 0; x < names.Count; x++)
                    {
                        Assert.True(bag.PutVariantValue(namesAndValues[2 * x + 1], x, 0));
                    }
                    Assert.True(bag.Write());
                }
            }
        }

        /// <summary>
        /// Returns the dataset's single bag record as name to value. An existing dataset without
        /// bag data gives an empty dictionary, because Read returns false; the ContainsKey checks
        /// rely on that. A dataset that does not exist fails the Open assertion instead, since Isam
        /// does not create it.
        /// </summary>
        private static Dictionary<string, object> Bag(string server, string run, string description)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            using (AdiDB adi = new AdiDB())
            {
                adi.Initialize(server);
                using (AdiDataSet dataSet = new AdiDataSet(adi, new AdiBasePrimaryKey(Well, run, RecordName(run), description), AdiRecord.OpenMode.Isam))
                using (AdiEditBagData bag = new AdiEditBagData(dataSet, AdiRecord.OpenMode.AnyAccess))
                {
                    Assert.True(dataSet.Open());
                    if (bag.Read())
                    {
                        for (int x = 0; x < bag.VariableList.Count; x++)
                        {
                            object value = null;
                            bag.GetVariantValue(ref value, x, 0);
                            values.Add(bag.VariableList[x].Name, value);
                        }
                    }
                }
            }
            return values;
        }
    }
}
