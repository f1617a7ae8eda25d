/*
 * Merges per-client copies of well or run information into one shared dataset. Each info dataset
 * of a well run with a non-empty description holds one client's variables, keyed by that
 * description. Arbitrate reads all of them and ranks the candidate values for each variable, using
 * a default ranking from an Access database overlaid with the well run's stored pins from
 * DataCenterHierarchyMods. It writes the winners into the info dataset with an empty description.
 * Pinning (SetTopDog), unpinning (ResumeDefaultArbitration) and DeleteVariables save their changes
 * and then, by default, rerun Arbitrate.
 */
namespace Elneto
{
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.Diagnostics;
    using Halliburton.INSITE.ClassAdi;

    /// <summary>
    /// Static members run whole arbitration passes. Instances keep a loaded default ranking for the
    /// query and pin methods, which call the static Arbitrate when they re-arbitrate.
    /// </summary>
    public class WellRunArbitrator
    {
        /// <summary>
        /// Cache of client display names. HumanReadableLookup fills it from the ClientDescriptions
        /// table, and it is shared by every instance.
        /// </summary>
        private static Dictionary<WellRunWriter, string> _humanReadableLookUp = new Dictionary<WellRunWriter, string>();

        /// <summary>
        /// Ranking loaded by the constructor. The instance methods either overlay per-well pins on
        /// it or read it unchanged for default rankings.
        /// </summary>
        private WellRunHierarchy _defaultHierarchy = null;

        /// <summary>
        /// Runs a full arbitration with no variables excluded.
        /// </summary>
        public static bool Arbitrate(string server, string wellName, string runAlias)
        {
            return Arbitrate(server, wellName, runAlias, null);
        }

        /// <summary>
        /// Rebuilds the merged dataset for one well run. It loads the default ranking, applies this
        /// well run's stored pins, and copies the winning value of every variable not in varsToSkip
        /// into the dataset with an empty description. Returns false on any traced failure, and
        /// exceptions do not escape.
        /// </summary>
        public static bool Arbitrate(string server, string wellName, string runAlias, List<string> varsToSkip)
        {
            bool bRet = true;
            try
            {
                // A new default ranking is read from the database on each call, because this
                // static path has no instance _defaultHierarchy to use.
                WellRunHierarchy defaultHierarchy = new WellRunHierarchy(true);
                WellRunHierarchy localHierarchy = CombineModsWithHierarchy(new DataCenterHierarchyMods(server, wellName, runAlias), defaultHierarchy);
                bRet = bRet && CopyVarsToGoldenDatasetAsNecessary(server, wellName, runAlias, localHierarchy, varsToSkip);
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Arbitrate() threw an unexpected error. {0} {1}", e.Message, e.StackTrace));
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Deletes the variables and then re-arbitrates.
        /// </summary>
        public static bool DeleteVariables(string processName, string server, string wellName, string runAlias, List<string> variablesToDelete)
        {
            return DeleteVariables(processName, server, wellName, runAlias, variablesToDelete, true);
        }

        /// <summary>
        /// Removes variablesToDelete from the dataset whose description is processName and from the
        /// merged dataset with an empty description. With bArbitrate true it then reruns Arbitrate,
        /// so the merged dataset is rebuilt from what remains. This method has no catch, so
        /// exceptions from the ADI calls reach the caller.
        /// </summary>
        public static bool DeleteVariables(string processName, string server, string wellName, string runAlias, List<string> variablesToDelete, bool bArbitrate)
        {
            using (AdiDB wellAdi = new AdiDB())
            {
                wellAdi.SilentMode = true;
                wellAdi.Initialize(server);

                string dataSetName = "Run Info";

                // The alias that run 0 converts to is treated as the well level, whose information
                // lives in "Well Info" rather than "Run Info".
                if (runAlias == wellAdi.ConvertToRunAlias(0))
                {
                    dataSetName = "Well Info";
                }

                AdiBasePrimaryKey infoPk = new AdiBasePrimaryKey();
                infoPk.Well = wellName;
                infoPk.Run = runAlias;
                infoPk.RecordName = dataSetName;
                infoPk.Description = processName;

                // Edits are made on a scratch copy whose description is processName plus "_Temp".
                // That copy is copied back over the original and then deleted, so the original is
                // replaced only after the edit session is closed.
                AdiBasePrimaryKey tempPk = new AdiBasePrimaryKey();
                tempPk.Well = wellName;
                tempPk.Run = runAlias;
                tempPk.RecordName = dataSetName;
                tempPk.Description = processName + "_Temp";

                wellAdi.CopyDataSet(infoPk, tempPk);

                using (AdiDataSet editDataSet = new AdiDataSet(wellAdi, tempPk, AdiRecord.OpenMode.DirectEdit, false, false))
                {
                    editDataSet.BagDataMode = true;
                    // If the copy cannot be opened, no variables are removed, but the unchanged
                    // copy is still copied back and deleted below.
                    if (editDataSet.Open())
                    {
                        foreach (string s in variablesToDelete)
                        {
                            editDataSet.DeleteBagDataVariable(s);
                        }
                        editDataSet.Close();
                    }
                }

                wellAdi.CopyDataSet(tempPk, infoPk);
                wellAdi.DeleteDataSet(tempPk);

                // Second pass over the merged dataset, whose description is empty. It repeats the
                // copy, edit and copy-back steps, using "Temp" as the scratch description.
                infoPk = new AdiBasePrimaryKey();
                infoPk.Well = wellName;
                infoPk.Run = runAlias;
                infoPk.RecordName = dataSetName;
                infoPk.Description = "";

                tempPk = new AdiBasePrimaryKey();
                tempPk.Well = wellName;
                tempPk.Run = runAlias;
                tempPk.RecordName = dataSetName;
                tempPk.Description = "Temp";

                wellAdi.CopyDataSet(infoPk, tempPk);

                using (AdiDataSet editDataSet = new AdiDataSet(wellAdi, tempPk, AdiRecord.OpenMode.DirectEdit, false, false))
                {
                    editDataSet.BagDataMode = true;
                    if (editDataSet.Open())
                    {
                        foreach (string s in variablesToDelete)
                        {
                            editDataSet.DeleteBagDataVariable(s);
                        }
                        editDataSet.Close();
                    }
                }

                wellAdi.CopyDataSet(tempPk, infoPk);
                wellAdi.DeleteDataSet(tempPk);

                // With bArbitrate true the result comes from Arbitrate. Otherwise true is returned
                // whenever no exception occurred.
                if (bArbitrate)
                {
                    return Arbitrate(server, wellName, runAlias);
                }
                
                return true;
            }
        }

        /// <summary>
        /// Deletes first. DeleteVariables then calls the three-argument Arbitrate, so this overload
        /// does not recurse into itself.
        /// </summary>
        public static bool Arbitrate(string server, string wellName, string runAlias, string processName, List<string> variablesToDelete)
        {
            return DeleteVariables(processName, server, wellName, runAlias, variablesToDelete, true);
        }

        /// <summary>
        /// Loads client display names on first use. Column 0 must parse as a WellRunWriter name and
        /// column 1 is the display text. Rows that fail to parse, or whose type is already present
        /// so that Add throws, are traced and skipped. If the load fails entirely the cache stays
        /// empty and the next access tries again.
        /// </summary>
        public static Dictionary<WellRunWriter, string> HumanReadableLookup
        {
            get
            {
                if (_humanReadableLookUp.Count == 0)
                {
                    try
                    {
                        using (OleDbConnection cnn = new OleDbConnection())
                        {
                            // When the registry value is absent, GetInsitePath yields a path
                            // relative to the current working directory.
                            string path = GetInsitePath() + "\\Programs\\DataCenter\\AutoPopulationClientsAndHierarchy.mdb";
                            cnn.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data source= " + path;
                            cnn.Open();
                            OleDbCommand myCommand = new OleDbCommand("select * from ClientDescriptions", cnn);
                            OleDbDataReader reader = myCommand.ExecuteReader();
                            while (reader.Read())
                            {
                                string type = reader.GetValue(0).ToString();
                                string name = reader.GetValue(1).ToString();
                                try
                                {
                                    WellRunWriter writerType = (WellRunWriter)Enum.Parse(typeof(WellRunWriter), type);
                                    _humanReadableLookUp.Add(writerType, name);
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
                return _humanReadableLookUp;
            }
        }

        /// <summary>
        /// Returns the display name for client, or "Unknown App" when the cache has no entry for
        /// it. This includes the case where the database could not be read.
        /// </summary>
        public static string UserName(WellRunWriter client)
        {
            string userName = "Unknown App";
            try
            {
                if (HumanReadableLookup.ContainsKey(client))
                {
                    userName = HumanReadableLookup[client];
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("UserName()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));
            }
            return userName;
        }

        /// <summary>
        /// LoadDefaultHierarchy traces its own load errors, so a missing or unreadable database
        /// gives an empty default ranking rather than an exception here.
        /// </summary>
        public WellRunArbitrator()
        {
            try
            {
                _defaultHierarchy = new WellRunHierarchy(true);
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("WellRunArbitrator()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Returns the unpinned ranking for varName from the hierarchy loaded at construction, or
        /// null if no entry has that name. The entry's own list instance is returned, so changing
        /// it changes the cached ranking.
        /// </summary>
        public List<WellRunWriter> GetDefaultHierarchy(string server, string wellName, string runAlias, string varName, ref bool arbitrationOn)
        {
            List<WellRunWriter> hierarchy = null;
            try
            {
                hierarchy = GetPrecedence(_defaultHierarchy, varName);
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("GetDefaultHierarchy()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));
            }
            return hierarchy;
        }

        /// <summary>
        /// Returns the ranking for varName after this well run's pins are applied, and sets
        /// arbitrationOn to false when any stored pin names varName. Example: default [A, B] with B
        /// pinned gives [B, A] and arbitrationOn false. On an exception the result is null and
        /// arbitrationOn keeps its last assigned value.
        /// </summary>
        public List<WellRunWriter> GetHierarchy(string server, string wellName, string runAlias, string varName, ref bool arbitrationOn)
        {
            List<WellRunWriter> hierarchy = null;
            try
            {
                DataCenterHierarchyMods mods = new DataCenterHierarchyMods(server, wellName, runAlias);
                WellRunHierarchy localHierarchy = CombineModsWithHierarchy(mods, _defaultHierarchy);
                hierarchy = GetPrecedence(localHierarchy, varName);
                arbitrationOn = true;
                if (mods.Modifications != null)
                {
                    foreach (VariableModEntry entry in mods.Modifications)
                    {
                        if (entry.VariableName == varName)
                        {
                            arbitrationOn = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("GetHierarchy()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));                
            }
            return hierarchy;
        }

        /// <summary>
        /// Batch form of GetHierarchy that reads the pins once. For each name it records the pinned
        /// and unpinned rankings and the arbitration flag. An exception stops the loop, leaving
        /// only the names processed so far. Entries in arbitrationOnByVar for names outside
        /// varNames are kept.
        /// </summary>
        public void GetHierarchies(string server, string wellName, string runAlias, List<string> varNames, ref Dictionary<string, bool> arbitrationOnByVar,
                        out Dictionary<string, List<WellRunWriter>> currentHierarchies, 
                        out Dictionary<string, List<WellRunWriter>> defaultHierarchies)
        {		
            currentHierarchies = new Dictionary<string, List<WellRunWriter>>();
		    defaultHierarchies = new Dictionary<string, List<WellRunWriter>>();
		    List<WellRunWriter> currentHierarchy = null;
		    List<WellRunWriter> defaultHierarchy = null;

		    try 
		    {
			    DataCenterHierarchyMods mods = new DataCenterHierarchyMods(server,wellName,runAlias);
                WellRunHierarchy localHierarchy = CombineModsWithHierarchy(mods, _defaultHierarchy);
                foreach (string varName in varNames)
                {
				    // Names without a hierarchy entry get null in both dictionaries.
				    currentHierarchy = GetPrecedence(localHierarchy,varName);					
                    defaultHierarchy = GetPrecedence(_defaultHierarchy, varName);
				    currentHierarchies[varName] = currentHierarchy;
				    defaultHierarchies[varName] = defaultHierarchy;
				    bool arbitrationForVar = true;
                    if (mods.Modifications != null)
                    {
				        foreach(VariableModEntry entry in mods.Modifications)
				        {
					        if(entry.VariableName == varName)
					        {
						        arbitrationForVar = false;
						        break;	
					        }
				        }						
                    }
				    // Either branch ends with the flag stored under varName, replacing any earlier
				    // value.
				    if(!arbitrationOnByVar.ContainsKey(varName))
					    arbitrationOnByVar.Add(varName,arbitrationForVar);
				    arbitrationOnByVar[varName] = arbitrationForVar;			
			    }
		    }
		    catch(Exception e) 
		    {
			    Trace.TraceError(string.Format("GetHierarchy()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));
		    }
        }

        /// <summary>
        /// Pins client as the top-ranked writer for varName in this well run and saves the pins.
        /// When bArbitrate is true it reruns Arbitrate so the merged dataset reflects the pin at
        /// once. Returns false if anything throws or the arbitration fails.
        /// </summary>
        public bool SetTopDog(string server, string wellName, string runAlias, string varName, WellRunWriter client, bool bArbitrate)
        {
            bool bRet = true;
            try
            {
                DataCenterHierarchyMods mods = new DataCenterHierarchyMods(server, wellName, runAlias);
                mods.SetTopDog(varName, client);
                // Arbitrate constructs its own DataCenterHierarchyMods for the well run, so the
                // pin has to be serialized first for it to be seen.
                DataCenterHierarchyMods.Serialize(server, wellName, runAlias, mods.Modifications);
                if (bArbitrate)
                {
                    bRet = bRet && Arbitrate(server, wellName, runAlias);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("SetTopDog()threw ana unexpected error. {0} {1}", e.Message, e.StackTrace));
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Pins and re-arbitrates immediately.
        /// </summary>
        public bool SetTopDog(string server, string wellName, string runAlias, string varName, WellRunWriter client)
        {
            return SetTopDog(server, wellName, runAlias, varName, client, true);
        }

        /// <summary>
        /// Unpins varName and re-arbitrates without deleting any variables.
        /// </summary>
        public bool ResumeDefaultArbitration(string server, string wellName, string runAlias, string varName)
        {
            return ResumeDefaultArbitration(server, wellName, runAlias, varName, null, null);
        }

        public bool ResumeDefaultArbitration(string server, string wellName, string runAlias, string varName, string processName, System.Collections.Generic.List<string> variablesToDelete)
        {
            return ResumeDefaultArbitration(server, wellName, runAlias, varName, processName, variablesToDelete, true);
        }

        /// <summary>
        /// Removes the pin on varName. When processName and variablesToDelete are both given, the
        /// re-arbitration also deletes those variables first. An exception is traced, and the
        /// method returns false.
        /// </summary>
        public bool ResumeDefaultArbitration(string server, string wellName, string runAlias, string varName, string processName, List<string> variablesToDelete, bool bArbitrate)
        {
            bool bRet = true;
            try
            {
                DataCenterHierarchyMods mods = new DataCenterHierarchyMods(server, wellName, runAlias);
                mods.SetDefault(varName);
                DataCenterHierarchyMods.Serialize(server, wellName, runAlias, mods.Modifications);
                if (bArbitrate)
                {
                    // The deleting path needs both processName and variablesToDelete. Otherwise a
                    // plain arbitration runs.
                    if (processName != null && variablesToDelete != null)
                    {
                        if (!Arbitrate(server, wellName, runAlias, processName, variablesToDelete))
                            bRet = false;
                    }
                    else if (!Arbitrate(server, wellName, runAlias))
                        bRet = false;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("ResumeDefaultArbitration()threw an unexpected error. {0} {1}", e.Message, e.StackTrace));
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Applies a batch of unpins and pins with one load and one save of the well run's pins,
        /// then optionally re-arbitrates once. Unpins are applied before pins, and entries mapped
        /// to WellRunWriter.UnknownApp are not pinned. Failures, including null collections, are
        /// only traced, and the result of Arbitrate is not reported.
        /// </summary>
        public void ResumeDefaultArbitrationAndSetTopDog(string server, string wellName, string runAlias, 
                                                         List<string> variablesToResumeDefaultArbitration, 
                                                         Dictionary<string, WellRunWriter> variablesToSetTopDog, 
                                                         string processName, System.Collections.Generic.List<string> variablesToDelete, bool bArbitrate)
        {
            try
            {
                DataCenterHierarchyMods mods = new DataCenterHierarchyMods(server, wellName, runAlias);
                foreach (string variable in variablesToResumeDefaultArbitration)
                {
                    mods.SetDefault(variable);
                }
                foreach (string variable in variablesToSetTopDog.Keys)
                {
                    WellRunWriter writer = variablesToSetTopDog[variable];
                    if(writer != WellRunWriter.UnknownApp)
                        mods.SetTopDog(variable, writer);
                }
                DataCenterHierarchyMods.Serialize(server, wellName, runAlias, mods.Modifications);
                if (bArbitrate)
                {
                    if (processName != null && variablesToDelete != null)
                        Arbitrate(server, wellName, runAlias, processName, variablesToDelete);
                    else
                        Arbitrate(server, wellName, runAlias);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("ResumeDefaultArbitrationAndSetTopDog()threw an unexpected error. {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Returns the pecking order of the first entry named varName, whatever its Record, so when
        /// a name appears under both records the earlier row wins. Returns null when the name is
        /// absent.
        /// </summary>
        private List<WellRunWriter> GetPrecedence(WellRunHierarchy modifiedHierarchy, string varName)
        {
            List<WellRunWriter> precedence = null;
            foreach (HierarchyEntry entry in modifiedHierarchy.Hierarchy)
            {
                if (entry.VariableName == varName)
                {
                    precedence = entry.ClientPeckingOrder;
                    break;
                }
            }
            return precedence;
        }

        /// <summary>
        /// Builds a per-well ranking that keeps the default order of entries. Each default entry is
        /// either replaced by a reordered copy from the first pin naming its variable, or reused as
        /// the same instance. A pin applies to every entry with that name whatever its Record. Pins
        /// for names with no default entry have no effect, and a null Modifications list leaves the
        /// defaults unchanged.
        /// </summary>
        private static WellRunHierarchy CombineModsWithHierarchy(DataCenterHierarchyMods dcMods, WellRunHierarchy defaultHierarchy)
        {            
            WellRunHierarchy localHierarchy = new WellRunHierarchy(false);
            foreach (HierarchyEntry entry in defaultHierarchy.Hierarchy)
            {
                bool bMod = false;
                if (dcMods.Modifications != null)
                {
                    foreach (VariableModEntry modEntry in dcMods.Modifications)
                    {
                        if (entry.VariableName == modEntry.VariableName)
                        {
                            bMod = true;
                            localHierarchy.Hierarchy.Add(DoMod(modEntry, entry));
                            break;
                        }
                    }
                }
                if (!bMod)
                {
                    localHierarchy.Hierarchy.Add(entry);
                }
            }
            return localHierarchy;
        }

       /// <summary>
       /// Collects every described info dataset into intermediateBag (description, then variable,
       /// then value) and picks one value per variable with GetBestValue. Variables taken from the
       /// running process's own dataset for lack of a ranking row are removed from that dataset,
       /// and the picks are written to the dataset with an empty description. Example: bags A{x=1}
       /// and B{x=2} with x ranked [B, A] put x=2 in the merged dataset.
       /// </summary>
       private static bool CopyVarsToGoldenDatasetAsNecessary(string server, string wellName, string runAlias, WellRunHierarchy hierarchy, System.Collections.Generic.List<string> varsToSkip)
        {
            bool ret = true;
            try
            {
                if (varsToSkip == null)
                {
                    varsToSkip = new List<string>();
                }
                // The same initialized AdiDB is passed to the delete and write helpers, and it is
                // disposed when this block ends.
                using (AdiDB adi = new AdiDB())
                {
                    adi.SilentMode = true;
                    adi.Initialize(server);
                    Record currentRecord = Record.RunInfo;
                    string infoDataset = "Run Info";
                    if (runAlias == adi.ConvertToRunAlias(0))
                    {
                        infoDataset = "Well Info";
                        currentRecord = Record.WellInfo;
                    }
                    AdiBasePrimaryKey readKey = new AdiBasePrimaryKey();
                    readKey.Well = wellName;
                    readKey.RecordName = infoDataset;
                    readKey.Run = runAlias;
                    // Description is left unset on this key. FillIntermediateBag ignores any
                    // returned key whose description is empty, so the merged dataset is not read
                    // back as a source.
                    List<AdiBasePrimaryKey> infoKeys = adi.QueryPKMatches(readKey);
                    Dictionary<string, Dictionary<string, object>> intermediateBag = new Dictionary<string, Dictionary<string, object>>();
                    ret = ret && FillIntermediateBag(adi, infoKeys, ref intermediateBag);
                    Dictionary<string, object> goldenBag = new Dictionary<string, object>(); // this is a 'union' Dictionary of all variables; need to dump this Dictionary into Run Info
                    Dictionary<string, List<string>> bagDataVarsToDeleteFromClientDescriptions = new Dictionary<string, List<string>>();
                    foreach (string fromClient in intermediateBag.Keys)
                    {
                        foreach (string varName in intermediateBag[fromClient].Keys)
                        {
                            if (!varsToSkip.Contains(varName))
                            {
                                // GetBestValue looks across all bags at once, so a variable found
                                // in several bags is decided at its first sighting. Later
                                // sightings are skipped once a non-null value is stored.
                                if (!goldenBag.ContainsKey(varName))
                                {
                                    string deleteFromClientDescription;
                                    object myObject = GetBestValue(varName, currentRecord, intermediateBag, hierarchy, out deleteFromClientDescription);
                                    // The deletion is queued against the running process's
                                    // dataset that GetBestValue read the value from.
                                    if (deleteFromClientDescription != null)
                                    {
                                        List<string> varsToDelete;
                                        if (!bagDataVarsToDeleteFromClientDescriptions.TryGetValue(deleteFromClientDescription, out varsToDelete))
                                        {
                                            varsToDelete = new List<string>();
                                            bagDataVarsToDeleteFromClientDescriptions.Add(deleteFromClientDescription, varsToDelete);
                                        }
                                        varsToDelete.Add(varName);
                                        bagDataVarsToDeleteFromClientDescriptions[deleteFromClientDescription] = varsToDelete;
                                    }
                                    // Null results are not written to the merged dataset.
                                    if (myObject != null)
                                        goldenBag.Add(varName, myObject);
                                }
                            }
                        }
                    }
                    // Deletions run before the merged write, and both run even after an earlier
                    // failure because &= does not short-circuit.
                    ret &= DeleteBagDataVarsFromClientDescriptions(bagDataVarsToDeleteFromClientDescriptions, server, wellName, runAlias, adi);
                    ret &= WriteToGoldenDataset(goldenBag, server, wellName, runAlias, adi);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Problems copying variables to golden dataset. {0} {1}", e.Message, e.StackTrace));
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// For each client description, removes the listed variables using the same scratch-copy
        /// pattern as DeleteVariables. It keeps going through every description after a failure.
        /// The result is false if any copy, open, delete or scratch removal reports failure.
        /// </summary>
        private static bool DeleteBagDataVarsFromClientDescriptions(Dictionary<string, List<string>> bagDataVarsToDeleteFromClientDescriptions, string server, string wellName, string runAlias, AdiDB adi)
        {
            bool bBagDataVarsDeleted = false;
            bool ret = true;
            string infoDataset = "Run Info";
            if (runAlias == adi.ConvertToRunAlias(0))
            {
                infoDataset = "Well Info";
            }
            foreach (string dataSetDescription in bagDataVarsToDeleteFromClientDescriptions.Keys)
            {
                AdiBasePrimaryKey infoPk = new AdiBasePrimaryKey();
                infoPk.Well = wellName;
                infoPk.Run = runAlias;
                infoPk.RecordName = infoDataset;
                infoPk.Description = dataSetDescription;
                AdiBasePrimaryKey tempPk = new AdiBasePrimaryKey();
                tempPk.Well = wellName;
                tempPk.Run = runAlias;
                tempPk.RecordName = infoDataset;
                tempPk.Description = dataSetDescription + "_Temp";
                ret &= adi.CopyDataSet(infoPk, tempPk);
                List<string> bagDataVarsToDelete = bagDataVarsToDeleteFromClientDescriptions[dataSetDescription];
                using (AdiDataSet editDataSet = new AdiDataSet(adi, tempPk, AdiRecord.OpenMode.DirectEdit, false, false))
                {
                    editDataSet.BagDataMode = true;
                    if (editDataSet.Open())
                    {
                        foreach (string bagDataVar in bagDataVarsToDelete)
                        {
                            if (!editDataSet.DeleteBagDataVariable(bagDataVar))
                            {
                                // bBagDataVarsDeleted is never set true, so any failed deletion
                                // makes ret false.
                                ret = ret && bBagDataVarsDeleted;
                            }
                        }
                        editDataSet.Close();
                    }
                    else
                    {
                        ret = false;
                    }
                }
                // The scratch copy is copied back even when it could not be opened.
                ret &= adi.CopyDataSet(tempPk, infoPk);
                ret &= adi.DeleteDataSet(tempPk);
            }
            return ret;
        }

        /// <summary>
        /// Opens the merged info dataset (empty description) and writes every goldenBag value
        /// through a bag data record opened in DirectAdd mode. Returns false if the dataset cannot
        /// be opened or any put or write reports failure.
        /// </summary>
        private static bool WriteToGoldenDataset(Dictionary<string, object> goldenBag, string server, string wellName, string runAlias, AdiDB adi)
        {
            bool ret = true;
            string infoDataset = "Run Info";
            if (runAlias == adi.ConvertToRunAlias(0))
            {
                infoDataset = "Well Info";
            }
            AdiBasePrimaryKey dataSetKeyToWriteTo = new AdiBasePrimaryKey(wellName, runAlias, infoDataset, "");
            using (AdiDataSet dataSetToWriteTo = new AdiDataSet(adi, dataSetKeyToWriteTo, AdiRecord.OpenMode.DirectEdit, false, false))
            {
                dataSetToWriteTo.BagDataMode = true;
                if (dataSetToWriteTo.Open())
                {
                    using (AdiBagData bagDataRecord = new AdiBagData(dataSetToWriteTo, AdiRecord.OpenMode.DirectAdd))
                    {
                        List<string> varNames = MakeVarNameStringArray(goldenBag);
                        // Variables are declared before Open, and GetVariableIndex later maps each
                        // name to its slot.
                        bagDataRecord.AddVariables(varNames);
                        if (bagDataRecord.Open())
                        {
                            bagDataRecord.AllocateBitFieldArray(1);
                            foreach (string varName in goldenBag.Keys)
                            {
                                int varIndex = bagDataRecord.GetVariableIndex(varName);
                                // The last argument 0 matches the position FillIntermediateBag
                                // reads back with GetVariantValue.
                                ret &= bagDataRecord.PutVariantValue(goldenBag[varName], varIndex, 0);
                            }
                            ret &= bagDataRecord.Write();
                            bagDataRecord.Close();
                        }
                    }
                    dataSetToWriteTo.Close();
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Copies the bag's keys into a list, in the dictionary's enumeration order, for
        /// AddVariables.
        /// </summary>
        private static List<string> MakeVarNameStringArray(Dictionary<string, object> goldenBag)
        {
            List<string> ret = new List<string>();
            foreach (string s in goldenBag.Keys)
            {
                ret.Add(s);
            }
            return ret;
        }

        /// <summary>
        /// Variables that have a ranking row for this record are chosen by that ranking. Otherwise
        /// only the running process's own dataset is consulted, and its copy is flagged for
        /// deletion.
        /// </summary>
        private static object GetBestValue(string varName, Record record, Dictionary<string, Dictionary<string, object>> intermediateBag, WellRunHierarchy hierarchy, out string deleteFromClientDescription)
        {
            deleteFromClientDescription = null;
            object myObject = null;

            // The ranking row must match both the variable and the record (RunInfo or WellInfo)
            // being built.
            HierarchyEntry precedenceOrder = FindHierarchyEntry(varName, record, hierarchy);
            if (precedenceOrder == null)
            {
                // Without a ranking, only this process's own bag is used. Its name has any
                // ".vshost" removed (7 characters, so "Tool.vshost" becomes "Tool"), and a name
                // containing "prewelljobpacketeditor" in any case is mapped to the PWJP enum name.
                string processName = Process.GetCurrentProcess().ProcessName;
                if (processName.Contains(".vshost"))
                {
                    processName = processName.Remove(processName.IndexOf(".vshost"), 7);
                }
                if (processName.ToLower().Contains("prewelljobpacketeditor"))
                {
                    processName = WellRunWriter.PWJP.ToString();
                }

                // Other clients' bags are ignored for unranked variables, so if this process has
                // no value the variable is left out.
                if (intermediateBag.ContainsKey(processName))
                {
                    if (intermediateBag[processName].ContainsKey(varName))
                    {
                        myObject = intermediateBag[processName][varName];
                        deleteFromClientDescription = processName;
                    }
                }
            }
            else
            {
                myObject = GetBestUsingPrecedence(varName, intermediateBag, myObject, precedenceOrder);
            }
            return myObject;
        }

        /// <summary>
        /// Walks the pecking order from highest rank and returns the value from the first client
        /// whose bag, keyed by the enum name, contains varName. Example: order [B, A, C] with x
        /// only in A and C returns A's value. If no listed client has it, the incoming myObject,
        /// which is null from GetBestValue, is returned.
        /// </summary>
        private static object GetBestUsingPrecedence(string varName, Dictionary<string, Dictionary<string, object>> intermediateBag, object myObject, HierarchyEntry precedenceOrder)
        {
            foreach (WellRunWriter client in precedenceOrder.ClientPeckingOrder)
            {
                string clientString = client.ToString();
                if (intermediateBag.ContainsKey(clientString))
                {
                    if (intermediateBag[clientString].ContainsKey(varName))
                    {
                        myObject = intermediateBag[clientString][varName];
                        break;
                    }
                }
            }
            return myObject;
        }

        /// <summary>
        /// Unlike GetPrecedence, this matches on both variable name and record. It returns the
        /// first such entry, or null.
        /// </summary>
        private static HierarchyEntry FindHierarchyEntry(string varName, Record record, WellRunHierarchy fullHierarchy)
        {
            HierarchyEntry returnable = null;
            foreach (HierarchyEntry entry in fullHierarchy.Hierarchy)
            {
                if (entry.VariableName == varName)
                {
                    if (entry.Record == record)
                    {
                        returnable = entry;
                        break;
                    }
                }
            }
            return returnable;
        }

        /// <summary>
        /// Reads the bag data of each described dataset in Isam mode into intermediateBag, keyed by
        /// its description with any ".vshost" part removed. Datasets with a null or empty
        /// description, or with no readable values, are left out. Each key has its own try, so a
        /// failure is traced, sets the result to false, and the loop moves on.
        /// </summary>
        private static bool FillIntermediateBag(AdiDB adi, List<AdiBasePrimaryKey> infoKeys, ref Dictionary<string, Dictionary<string, object>> intermediateBag)
        {
            bool ret = true;
            foreach (AdiBasePrimaryKey setKey in infoKeys)
            {
                try
                {
                    if (setKey.Description != null && setKey.Description != string.Empty)
                    {
                        using (AdiDataSet dataSetToBeRead = new AdiDataSet(adi, setKey, AdiRecord.OpenMode.Isam, false, true))
                        {
                            Dictionary<string, object> bagData = new Dictionary<string, object>();
                            dataSetToBeRead.BagDataMode = true;
                            if (dataSetToBeRead.Open())
                            {
                                using (AdiEditBagData bagDataRecord = new AdiEditBagData(dataSetToBeRead, AdiRecord.OpenMode.AnyAccess))
                                {
                                    if (bagDataRecord.Open())
                                    {
                                        if (bagDataRecord.Read())
                                        {
                                            // Only variables whose value GetVariantValue reads
                                            // successfully are kept in this client's bag.
                                            for (int x = 0; x < bagDataRecord.VariableList.Count; x++)
                                            {
                                                object myObject = new object();
                                                if (bagDataRecord.GetVariantValue(ref myObject, x, 0))
                                                {
                                                    bagData.Add(bagDataRecord.VariableList[x].Name, myObject);
                                                }
                                            }
                                            if (bagData.Count > 0)
                                            {
                                                string description = setKey.Description;
                                                if (setKey.Description.Contains(".vshost"))
                                                {
                                                    description = description.Remove(description.IndexOf(".vshost"), 7);
                                                }
                                                // If a description reduces to one already present,
                                                // such as "X" and "X.vshost", Add throws. The
                                                // exception is traced and that dataset's values are
                                                // dropped.
                                                intermediateBag.Add(description, bagData);
                                            }
                                        }
                                        bagDataRecord.Close();
                                    }
                                }
                                dataSetToBeRead.Close();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError(string.Format("Problems copying variables to dataset. {0} {1}", e.Message, e.StackTrace));
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a copy of entry with mod.TopDog moved to the front and the other writers kept in
        /// their relative order. Example: [A, B, C] with TopDog C gives [C, A, B], while a TopDog
        /// not in the list is prepended, so [A, B] with D gives [D, A, B]. An empty pecking order
        /// makes the [0] lookup throw.
        /// </summary>
        private static HierarchyEntry DoMod(VariableModEntry mod, HierarchyEntry entry)
        {
            List<WellRunWriter> precedenceOrder = new List<WellRunWriter>();
            if (mod.TopDog != entry.ClientPeckingOrder[0])
            {
                precedenceOrder.Add(mod.TopDog);
                foreach (WellRunWriter writer in entry.ClientPeckingOrder)
                {
                    if (writer != mod.TopDog)
                        precedenceOrder.Add(writer);
                }
            }
            else
            {
                foreach (WellRunWriter writer in entry.ClientPeckingOrder)
                {
                    precedenceOrder.Add(writer);
                }
            }
            return new HierarchyEntry(entry.TabInDataCenter, entry.NameInDataCenter, entry.VariableName, entry.Record,precedenceOrder);
        }

        /// <summary>
        /// Reads the IDASPATH value under HKLM\SOFTWARE\IDAS. When the key or value is missing it
        /// returns ".\", so the database is then looked for relative to the current working
        /// directory. The value is cast to string, so a non-string registry value throws.
        /// </summary>
        internal static string GetInsitePath()
        {
            string path = "";
            Microsoft.Win32.RegistryKey key;
            key = Microsoft.Win32.Registry.LocalMachine;
            Object obj = null;
            key = key.OpenSubKey("SOFTWARE\\IDAS");
            if (key != null)
            {
                obj = key.GetValue("IDASPATH");
                if (obj != null)
                {
                    path = (string)obj;
                }
                else
                {
                    path = ".\\";
                }
                key.Close();
            }
            else
            {
                path = ".\\";
            }
            return path;
        }
    }
}
