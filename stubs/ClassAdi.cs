// Stand-in for the drilling database's client library (the ClassAdi namespace), which can't be had
// here. It keeps the datasets in memory, one set for each server name, for the life of the
// process, and has only the members that the library calls.
using System;
using System.Collections.Generic;

namespace Halliburton.INSITE.ClassAdi
{
    [Flags]
    public enum AdiDataSetParts : uint
    {
        Private_Data = 1
    }

    public static class AdiRecord
    {
        public enum OpenMode
        {
            Create_Read_Write,
            DirectEdit,
            DirectAdd,
            Isam,
            AnyAccess
        }
    }

    /// <summary>
    /// Names a dataset. A field left null matches any value in QueryPKMatches.
    /// </summary>
    public class AdiBasePrimaryKey
    {
        public string Well { get; set; }
        public string Run { get; set; }
        public string RecordName { get; set; }
        public string Description { get; set; }

        public AdiBasePrimaryKey() { }
        public AdiBasePrimaryKey(string well, string run, string recordName, string description)
        {
            Well = well;
            Run = run;
            RecordName = recordName;
            Description = description;
        }

        internal bool Matches(AdiBasePrimaryKey other)
        {
            return (Well == null || Well == other.Well) && (Run == null || Run == other.Run)
                && (RecordName == null || RecordName == other.RecordName) && (Description == null || Description == other.Description);
        }
    }

    /// <summary>
    /// One stored dataset: bag data as one record, and private data entries with their type.
    /// </summary>
    internal class AdiStoredDataSet
    {
        public AdiBasePrimaryKey Key;
        public Dictionary<string, object> BagData = new Dictionary<string, object>();
        public Dictionary<string, KeyValuePair<uint, byte[]>> PrivateData = new Dictionary<string, KeyValuePair<uint, byte[]>>();
    }

    public class AdiDB : IDisposable
    {
        private static Dictionary<string, List<AdiStoredDataSet>> _servers = new Dictionary<string, List<AdiStoredDataSet>>();
        private List<AdiStoredDataSet> _dataSets = new List<AdiStoredDataSet>();

        public bool SilentMode { get; set; }

        public void Initialize(string server)
        {
            if (!_servers.TryGetValue(server, out _dataSets))
            {
                _dataSets = new List<AdiStoredDataSet>();
                _servers.Add(server, _dataSets);
            }
        }

        public void Shutdown() { }

        public void Dispose() { }

        /// <summary>
        /// Run aliases are the run numbers as text; run 0 is the well level.
        /// </summary>
        public string ConvertToRunAlias(int run)
        {
            return run.ToString();
        }

        public List<AdiBasePrimaryKey> QueryPKMatches(AdiBasePrimaryKey key)
        {
            List<AdiBasePrimaryKey> matches = new List<AdiBasePrimaryKey>();
            foreach (AdiStoredDataSet dataSet in _dataSets)
            {
                if (key.Matches(dataSet.Key))
                {
                    matches.Add(new AdiBasePrimaryKey(dataSet.Key.Well, dataSet.Key.Run, dataSet.Key.RecordName, dataSet.Key.Description));
                }
            }
            return matches;
        }

        public bool CopyDataSet(AdiBasePrimaryKey src, AdiBasePrimaryKey dest)
        {
            AdiStoredDataSet from = Find(src);
            if (from == null)
            {
                return false;
            }
            AdiStoredDataSet to = Find(dest) ?? Create(dest);
            to.BagData = new Dictionary<string, object>(from.BagData);
            to.PrivateData = new Dictionary<string, KeyValuePair<uint, byte[]>>(from.PrivateData);
            return true;
        }

        /// <summary>
        /// Copies the flagged parts onto an existing dest; overwrite replaces entries of the same name.
        /// </summary>
        public bool CopyDataSetParts(AdiBasePrimaryKey src, AdiBasePrimaryKey dest, uint parts, bool overwrite)
        {
            AdiStoredDataSet from = Find(src);
            AdiStoredDataSet to = Find(dest);
            if (from == null || to == null)
            {
                return false;
            }
            if ((parts & (uint)AdiDataSetParts.Private_Data) != 0)
            {
                foreach (KeyValuePair<string, KeyValuePair<uint, byte[]>> entry in from.PrivateData)
                {
                    if (overwrite || !to.PrivateData.ContainsKey(entry.Key))
                    {
                        to.PrivateData[entry.Key] = entry.Value;
                    }
                }
            }
            return true;
        }

        public bool DeleteDataSet(AdiBasePrimaryKey key)
        {
            return _dataSets.Remove(Find(key));
        }

        internal AdiStoredDataSet Find(AdiBasePrimaryKey key)
        {
            foreach (AdiStoredDataSet dataSet in _dataSets)
            {
                if (dataSet.Key.Well == key.Well && dataSet.Key.Run == key.Run && dataSet.Key.RecordName == key.RecordName && dataSet.Key.Description == key.Description)
                {
                    return dataSet;
                }
            }
            return null;
        }

        internal AdiStoredDataSet Create(AdiBasePrimaryKey key)
        {
            AdiStoredDataSet dataSet = new AdiStoredDataSet();
            dataSet.Key = new AdiBasePrimaryKey(key.Well, key.Run, key.RecordName, key.Description);
            _dataSets.Add(dataSet);
            return dataSet;
        }
    }

    public class AdiDataSet : IDisposable
    {
        private AdiDB _adi;
        private AdiBasePrimaryKey _key;
        private AdiRecord.OpenMode _mode;
        internal AdiStoredDataSet Stored;

        public bool BagDataMode { get; set; }

        public AdiDataSet(AdiDB adi, AdiBasePrimaryKey key, AdiRecord.OpenMode mode)
        {
            _adi = adi;
            _key = key;
            _mode = mode;
        }

        /// <summary>
        /// exclusive and readOnly are not modelled: nothing here locks a dataset.
        /// </summary>
        public AdiDataSet(AdiDB adi, AdiBasePrimaryKey key, AdiRecord.OpenMode mode, bool exclusive, bool readOnly) : this(adi, key, mode) { }

        public bool Open()
        {
            Stored = _adi.Find(_key);
            if (Stored == null && _mode == AdiRecord.OpenMode.Create_Read_Write)
            {
                Stored = _adi.Create(_key);
            }
            return Stored != null;
        }

        public void Close()
        {
            Stored = null;
        }

        public void Dispose()
        {
            Close();
        }

        public bool DeleteBagDataVariable(string name)
        {
            return Stored != null && Stored.BagData.Remove(name);
        }
    }

    public class AdiPrivateData
    {
        private AdiDataSet _dataSet;

        public AdiPrivateData(AdiDataSet dataSet)
        {
            _dataSet = dataSet;
        }

        public bool Write(string name, byte[] buffer, uint length, uint type, bool overwrite)
        {
            if (_dataSet.Stored == null || (!overwrite && _dataSet.Stored.PrivateData.ContainsKey(name)))
            {
                return false;
            }
            byte[] bytes = new byte[length];
            Array.Copy(buffer, bytes, length);
            _dataSet.Stored.PrivateData[name] = new KeyValuePair<uint, byte[]>(type, bytes);
            return true;
        }

        /// <summary>
        /// Sets type and bytes to the stored entry's; with length 0 that is all it does, otherwise it
        /// copies the entry into buffer, and fails when length is too small. offset is not modelled.
        /// </summary>
        public bool Read(string name, ref byte[] buffer, uint length, uint offset, ref uint type, ref uint bytes)
        {
            KeyValuePair<uint, byte[]> entry;
            if (_dataSet.Stored == null || !_dataSet.Stored.PrivateData.TryGetValue(name, out entry))
            {
                return false;
            }
            type = entry.Key;
            bytes = (uint)entry.Value.Length;
            if (length == 0)
            {
                return true;
            }
            if (length < bytes || buffer.Length < bytes)
            {
                return false;
            }
            Array.Copy(entry.Value, buffer, entry.Value.Length);
            return true;
        }
    }

    /// <summary>
    /// Writes values into a dataset's bag data, which holds one record (index 0).
    /// </summary>
    public class AdiBagData : IDisposable
    {
        private AdiDataSet _dataSet;
        private List<string> _variables = new List<string>();
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public AdiBagData(AdiDataSet dataSet, AdiRecord.OpenMode mode)
        {
            _dataSet = dataSet;
        }

        public void AddVariables(List<string> names)
        {
            _variables.AddRange(names);
        }

        public bool Open()
        {
            return _dataSet.Stored != null;
        }

        public void AllocateBitFieldArray(int records)
        {
            _values.Clear();
        }

        public int GetVariableIndex(string name)
        {
            return _variables.IndexOf(name);
        }

        public bool PutVariantValue(object value, int varIndex, int record)
        {
            if (varIndex < 0 || varIndex >= _variables.Count || record != 0)
            {
                return false;
            }
            _values[_variables[varIndex]] = value;
            return true;
        }

        /// <summary>
        /// The put variables replace those of the same name; the dataset's other variables stay.
        /// </summary>
        public bool Write()
        {
            if (_dataSet.Stored == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, object> value in _values)
            {
                _dataSet.Stored.BagData[value.Key] = value.Value;
            }
            return true;
        }

        public void Close()
        {
            _values.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class AdiBagDataVariable
    {
        public string Name { get; private set; }

        public AdiBagDataVariable(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Reads a dataset's bag data, which holds one record (index 0).
    /// </summary>
    public class AdiEditBagData : IDisposable
    {
        private AdiDataSet _dataSet;
        private List<AdiBagDataVariable> _variableList = new List<AdiBagDataVariable>();
        private List<object> _values = new List<object>();

        public List<AdiBagDataVariable> VariableList { get { return _variableList; } }

        public AdiEditBagData(AdiDataSet dataSet, AdiRecord.OpenMode mode)
        {
            _dataSet = dataSet;
        }

        public bool Open()
        {
            return _dataSet.Stored != null;
        }

        public bool Read()
        {
            _variableList.Clear();
            _values.Clear();
            if (_dataSet.Stored == null || _dataSet.Stored.BagData.Count == 0)
            {
                return false;
            }
            foreach (KeyValuePair<string, object> value in _dataSet.Stored.BagData)
            {
                _variableList.Add(new AdiBagDataVariable(value.Key));
                _values.Add(value.Value);
            }
            return true;
        }

        public bool GetVariantValue(ref object value, int varIndex, int record)
        {
            if (varIndex < 0 || varIndex >= _values.Count || record != 0)
            {
                return false;
            }
            value = _values[varIndex];
            return true;
        }

        public void Close()
        {
            _variableList.Clear();
            _values.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
