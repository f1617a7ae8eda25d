using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using Halliburton.INSITE.ClassAdi;

namespace Elneto
{
    // Placeholder for XmlSerialization
    public class VariableModEntry
    {
        public string VariableName
        {
            get { return _variableName; }
            set { _variableName = value; }

        }
        /// <summary>
        /// Last client application that modified the variable; defaults to UnknownApp.
        /// </summary>
        public WellRunWriter TopDog
        {
            get { return _topDog; }
            set { _topDog = value; }

        }
        private string _variableName = string.Empty;
        private WellRunWriter _topDog = WellRunWriter.UnknownApp;    // Client types that have modified the ConfigVar, IndexType or LogDiscriminator of a data set.

        /// <summary>
        /// Parameterless constructor is required by XmlSerializer.
        /// </summary>
        public VariableModEntry() { }
        public VariableModEntry(string variableName, WellRunWriter topDog)
        {
            _variableName = variableName;
            _topDog = topDog;
        }

    }

    // Class to serialize and deserialize a list of client variable modification entries.
    public class DataCenterHierarchyMods
    {
        // In Well Info and Run Info record a hierarchy mods key value pair can be stored - the key is "XML_HierarchyMods"
        // The value is an serialized xml list of variable names and last client that modified it.
        public const string HierarchyModsDescription = "XML_HierarchyMods";

        private List<VariableModEntry> _modifications;
        public List<VariableModEntry> Modifications { get { return _modifications; } }

        public DataCenterHierarchyMods(string server, string wellName, string runAlias)
        {
            // Modifications stays null when nothing could be read; SetTopDog and SetDefault both
            // tolerate that.
            _modifications = Deserialize(server, wellName, runAlias);
        }

        internal static bool Serialize(string server, string wellName, string runAlias, List<VariableModEntry> modifications)
        {
            bool success = false;
            try
            {
                using (AdiDB adi = new AdiDB())
                {
                    adi.SilentMode = true;
                    adi.Initialize(server);

                    // hierarchymods are written to well info/run info privatedata, but can't do that
                    // without opening the dataset and thus holding a lock on it.
                    // So write to a temporary dataset
                    string description = "HierarchyMods_Temp";

                    // first determine if this is well or run level modifictaion
                    string recordName = "Run Info";
                    // Run alias number 0 maps to the well level, so the list goes to the Well Info
                    // record instead of Run Info.
                    if (runAlias == adi.ConvertToRunAlias(0))
                    {
                        recordName = "Well Info";
                    }

                    AdiBasePrimaryKey pkSrc = new AdiBasePrimaryKey();
                    pkSrc.Well = wellName;
                    pkSrc.Run = runAlias;
                    pkSrc.RecordName = recordName;
                    pkSrc.Description = description;

                    using (AdiDataSet destDs = new AdiDataSet(adi, pkSrc, AdiRecord.OpenMode.Create_Read_Write))
                    {
                        if (destDs.Open())
                        {
                            XmlSerializer x = new XmlSerializer(typeof(List<VariableModEntry>));
                            MemoryStream ms = new MemoryStream();
                            x.Serialize(ms, modifications);
                            byte[] buf = ms.ToArray();

                            if ((new AdiPrivateData(destDs)).Write(HierarchyModsDescription, buf, Convert.ToUInt32(buf.Length), 0, true))
                            {
                                success = true;
                            }
                            destDs.Close();
                        }
                    }

                    // copy properties to well info/run info
                    AdiBasePrimaryKey pkDest = new AdiBasePrimaryKey();
                    pkDest.Well = wellName;
                    pkDest.Run = runAlias;
                    pkDest.RecordName = recordName;
                    pkDest.Description = "";

                    // Copies only the private data part from the temporary data set onto the well
                    // or run record (empty description), so the record itself never has to be
                    // opened here.
                    adi.CopyDataSetParts(pkSrc, pkDest, (uint)(AdiDataSetParts.Private_Data), true);
                    // then delete temporary data set
                    adi.DeleteDataSet(pkSrc);

                    adi.Shutdown();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Problems serializing data: {0}\n{1}", e.Message, e.StackTrace));
                success = false;
            }
            // True only if the private data write succeeded and nothing after it threw.
            return success;
        }

        internal static List<VariableModEntry> Deserialize(string server, string wellName, string runAlias)
        {
            List<VariableModEntry> modifications = null;
            // first determine if this is well or run level modifictaion
            string recordName;

            try
            {
                using (AdiDB adi = new AdiDB())
                {
                    adi.SilentMode = true;
                    adi.Initialize(server);

                    recordName = "Run Info";
                    if (runAlias == adi.ConvertToRunAlias(0))
                    {
                        recordName = "Well Info";
                    }

                    // Opens with Create_Read_Write, so reading may create the record if it does
                    // not exist.
                    using (AdiDataSet ds = new AdiDataSet(adi, new AdiBasePrimaryKey(wellName, runAlias, recordName, ""), AdiRecord.OpenMode.Create_Read_Write))
                    {
                        if (ds.Open())
                        {
                            AdiPrivateData pd = new AdiPrivateData(ds);
                            
                            byte[] buf = new byte[0];
                            uint type = 0;
                            uint bytes = 0;

                            // First read passes an empty buffer and zero length to learn the
                            // stored size in bytes; the second read fetches that many bytes.
                            if (pd.Read(HierarchyModsDescription, ref buf, 0, 0, ref type, ref bytes))
                            {
                                buf = new byte[bytes];
                                if (pd.Read(HierarchyModsDescription, ref buf, Convert.ToUInt32(buf.Length), 0, ref type, ref bytes))
                                {
                                    MemoryStream ms = new MemoryStream(buf);
                                    XmlSerializer xs = new XmlSerializer(typeof(List<VariableModEntry>));
                                    modifications = (List<VariableModEntry>)xs.Deserialize(ms);
                                }
                            }
                            ds.Close();
                        }
                    }
                    adi.Shutdown();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Problems deserializing data: {0}\n{1}", e.Message, e.StackTrace));
            }

            // Null when the record cannot be opened, no entry is stored, or any step throws;
            // errors are only traced.
            return modifications;
        }

        /// <summary>
        /// Keeps at most one entry per variable name: an existing entry's client is overwritten,
        /// otherwise a new entry is appended.
        /// </summary>
        internal void SetTopDog(string varName, WellRunWriter client)
        {
            if (_modifications == null)
            {
                _modifications = new List<VariableModEntry>();
            }
            // see if the entry is already in the list and change topdog for entry
            bool foundFlag = false;
            foreach (VariableModEntry entry in _modifications)
            {
                if (entry.VariableName == varName)
                {
                    entry.TopDog = client;
                    foundFlag = true;
                    break;
                }
            }
            if (!foundFlag)
            {
                _modifications.Add(new VariableModEntry(varName, client));
            }
        }

        /// <summary>
        /// Removes the last entry matching the name; with no match, found stays null and
        /// Remove(null) leaves the list unchanged.
        /// </summary>
        internal void SetDefault(string varName)
        {
            // find entry and remove it
            VariableModEntry found = null;

            if (_modifications != null)
            {
                foreach (VariableModEntry entry in _modifications)
                {
                    if (entry.VariableName == varName)
                    {
                        found = entry;
                    }
                }
                _modifications.Remove(found);
            }
        }
    }
}
