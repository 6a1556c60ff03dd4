/*
 * Wraps project information for PowerShell scripts. The getters copy group names, datapoint types
 * and device names into new Hashtables, and the Add methods parse Hashtable keys as addresses
 * before storing the values. The wrapped object is exposed internally so the cmdlets can register
 * it as IProjectInformation in their service providers.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Powershell
{
    public sealed class RecorderProjectInfo
    {
        /// <summary>
        /// The getters treat null as empty, and each Add method creates an empty ProjectInformation
        /// first when it is null.
        /// </summary>
        private Engine.MetaData.ProjectInformation? _projectInformation;
        public RecorderProjectInfo(Engine.MetaData.ProjectInformation projectInformation)
        {
            _projectInformation = projectInformation;
        }

        internal IProjectInformation? ProjectInformation => _projectInformation;

        /// <summary>
        /// Returns a fresh copy on every read, so editing the returned table does not change the
        /// project; AddGroupNames is the way to add entries.
        /// </summary>
        public Hashtable GroupNames
        {
            get
            {
                if (_projectInformation == null || _projectInformation.GroupNames == null)
                {
                    return new Hashtable();
                }
                return new Hashtable(_projectInformation.GroupNames.ToDictionary(e=>e.Key, e=>e.Value));
            }
        }

        public Hashtable DatapointTypes
        {
            get
            {
                if (_projectInformation == null || _projectInformation.DatapointTypes == null)
                {
                    return new Hashtable();
                }
                // Datapoint type values are turned into strings, and a null value stays null.
                return new Hashtable(_projectInformation.DatapointTypes.ToDictionary(e => e.Key, e => e.Value?.ToString()));
            }
        }

        public Hashtable DeviceNames
        {
            get
            {
                if (_projectInformation == null || _projectInformation.DeviceNames == null)
                {
                    return new Hashtable();
                }
                return new Hashtable(_projectInformation.DeviceNames.ToDictionary(e => e.Key, e => e.Value));
            }
        }

        /// <summary>
        /// String keys must parse as group addresses, otherwise a FormatException with no message
        /// is thrown. Other keys go through Convert.ToUInt16, so 4097 becomes address 4097, while
        /// values outside 0 to 65535 throw OverflowException. Entries with a null value are
        /// skipped, and a failure partway leaves the earlier entries added.
        /// </summary>
        public void AddGroupNames(Hashtable hashtable)
        {
            _projectInformation ??= new Engine.MetaData.ProjectInformation();
            foreach (DictionaryEntry entry in hashtable)
            {
                ushort address;
                if (entry.Key is string str)
                {
                    if (!AddressConverter.TryParseAsGroupAddress(str, out address))
                    {
                        throw new FormatException();
                    }
                }
                else
                {
                    address = Convert.ToUInt16(entry.Key);
                }

                var value = entry.Value != null ? Convert.ToString(entry.Value) : null;
                if (value != null)
                {
                    _projectInformation.AddGroupName(address, value);
                }
            }
        }

        public void AddDatapointTypes(Hashtable hashtable)
        {
            _projectInformation ??= new Engine.MetaData.ProjectInformation();
            foreach (DictionaryEntry entry in hashtable)
            {
                ushort address;
                if (entry.Key is string str)
                {
                    if (!AddressConverter.TryParseAsGroupAddress(str, out address))
                    {
                        throw new FormatException();
                    }
                }
                else
                {
                    address = Convert.ToUInt16(entry.Key);
                }

                // A null value passes null to DatapointTypeId.Parse, and only a non-null parse
                // result is stored.
                var value = DatapointTypeId.Parse(entry.Value != null ? Convert.ToString(entry.Value) : null);
                if (value != null)
                {
                    _projectInformation.AddDatapointTypeId(address, value);
                }
            }
        }

        /// <summary>
        /// Same key and value handling as AddGroupNames, except that string keys are parsed as
        /// individual addresses rather than group addresses.
        /// </summary>
        public void AddDeviceNames(Hashtable hashtable)
        {
            _projectInformation ??= new Engine.MetaData.ProjectInformation();
            foreach (DictionaryEntry entry in hashtable)
            {
                ushort address;
                if (entry.Key is string str)
                {
                    if (!AddressConverter.TryParseAsIndividualAddress(str, out address))
                    {
                        throw new FormatException();
                    }
                }
                else
                {
                    address = Convert.ToUInt16(entry.Key);
                }

                var value = entry.Value != null ? Convert.ToString(entry.Value) : null;
                if (value != null)
                {
                    _projectInformation.AddDeviceName(address, value);
                }
            }
        }
    }
}
