/*
 * Builds lookup tables that map 16-bit group addresses to datapoint types and names, individual
 * device addresses to names, and both kinds of address to security keys. It fills them from
 * project archives, keyring files, CSV lists or two XML export layouts. Load picks a reader by
 * file extension, and every reader writes into the same five dictionaries through the indexer or
 * the Add methods, so a later entry for an address replaces an earlier one and several loads on
 * one instance merge. The getter interface serves lookups from those dictionaries and returns null
 * or an empty sequence for unknown addresses. Password-protected inputs call a caller-supplied
 * delegate for the password only when a protected part is actually met.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Lorvinor.Recorder.Engine.MetaData
{
    /// <summary>
    /// Information about the project and the devices, keys and datapoint types of it.
    /// </summary>
    public sealed class ProjectInformation : Core.MetaData.IProjectInformation
    {
        /// <summary>
        /// Datapoint type per group address. Filled straight from group address definitions, or in
        /// project files resolved afterwards from the communication objects of devices.
        /// </summary>
        private readonly Dictionary<ushort, DatapointTypeId> _datapointTypeIds = new Dictionary<ushort, DatapointTypeId>();
        /// <summary>
        /// Display name per group address; readers never store empty names here, so an empty value
        /// in a later source leaves an earlier name in place.
        /// </summary>
        private readonly Dictionary<ushort, string> _groupNames = new Dictionary<ushort, string>();
        /// <summary>
        /// Display name per individual device address, filled from project topology or from CSV
        /// rows whose address parses as an individual address.
        /// </summary>
        private readonly Dictionary<ushort, string> _deviceNames = new Dictionary<ushort, string>();
        /// <summary>
        /// One key per group address; a second key for the same address replaces the first, so
        /// GetGroupKeys yields at most one.
        /// </summary>
        private readonly Dictionary<ushort, SecureKey> _groupKeys = new Dictionary<ushort, SecureKey>();
        /// <summary>
        /// Tool key per individual device address; only GetPointToPointKeys reads it, and only when
        /// its tool flag is set.
        /// </summary>
        private readonly Dictionary<ushort, SecureKey> _deviceToolKeys = new Dictionary<ushort, SecureKey>();

        /// <summary>
        /// Dummy object with no information.
        /// </summary>
        public static readonly ProjectInformation None = new ProjectInformation();

        #region Constructors

        /// <summary>
        /// Initialize a new and empty instance.
        /// </summary>
        public ProjectInformation()
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Load project information from a file. The type of the file is determined by its extension.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="getPassword">A delegate to retrieve the password to decrypt the file if necessary.</param>
        /// <param name="groupNameFormat">The group name format string.</param>
        /// <param name="deviceNameFormat">The device name format string.</param>
        /// <returns>A ProjectInformation object, or null if the file should be decrypted but the password was not provided.</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="FileFormatException"/>
        /// <exception cref="IOException"/>
        public static ProjectInformation Load(string fileName, Func<SecureString> getPassword = null, string groupNameFormat = null, string deviceNameFormat = null)
        {
            // Dispatch is by extension alone, compared case-insensitively. ".knxproj" returns
            // straight from FromKnxproj, ".knxkeys" and ".xml" use their own readers, and any
            // other extension, including none (GetExtension gives ""), is read as CSV. For example
            // "groups.txt" goes to LoadFromCsvFile.
            string extension = Path.GetExtension(fileName);
            if (extension.Equals(".knxproj", StringComparison.OrdinalIgnoreCase))
                return FromKnxproj(fileName, getPassword, groupNameFormat, deviceNameFormat);

            var pi = new ProjectInformation();
            if (extension.Equals(".knxkeys", StringComparison.OrdinalIgnoreCase))
            {
                // A keyring always needs a password, so a missing delegate and a delegate that
                // returns null both end the load with null rather than an empty object.
                var password = getPassword != null ? getPassword() : null;
                if (password == null)
                    return null;
                pi.LoadFromKeyringFile(fileName, password);
            }
            else if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                // Only groupNameFormat is passed because neither XML reader stores device names,
                // so deviceNameFormat has no effect for this extension.
                pi.LoadFromXmlFile(fileName, groupNameFormat);
            }
            else
            {
                // Unlike the keyring branch, CSV needs no password, and the file is read with byte
                // order mark detection.
                pi.LoadFromCsvFile(fileName);
            }
            // The new instance is returned even if the reader found no usable rows; it is then
            // simply empty.
            return pi;
        }

        /// <summary>
        /// Create a new ProjectInformation object from a knxproj file. If the file contains password protected
        /// projects the password will be queried by using the specified delegate.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="getPassword">A delegate to retrieve the password to decrypt the file if necessary.</param>
        /// <param name="groupNameFormat">The group name format string.</param>
        /// <param name="deviceNameFormat">The device name format string.</param>
        /// <param name="cultureInfo">The culture info.</param>
        /// <returns>A ProjectInformation object or null if the file should be decrypted but the password was not provided.</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="FileFormatException"/>
        /// <exception cref="IOException"/>
        public static ProjectInformation FromKnxproj(string fileName, Func<SecureString> getPassword = null, string groupNameFormat = null, string deviceNameFormat = null, CultureInfo cultureInfo = null)
        {
            // The culture only chooses the translation language for product names in
            // LoadProductName, and only its part before the first '-' is compared.
            if (cultureInfo == null)
                cultureInfo = CultureInfo.CurrentCulture;

            // Both plain and protected projects in the archive load into this one instance, so
            // their tables merge.
            var pi = new ProjectInformation();
            // The outer archive stays open for the whole method because LoadProductName reads
            // Hardware.xml entries from it lazily while projects are parsed.
            using (var zip = Ionic.Zip.ZipFile.Read(fileName))
            {
                // Cache from product id to display name, shared by every LoadProductName call for
                // this archive, so each hardware file is parsed once in the common case.
                var productNames = new Dictionary<string, string>();

                // Resolves a ProductRefId to a display name, preferring a translation in the
                // requested language over the product's own Text attribute. Results come from the
                // cache when present; otherwise the hardware file of the id's folder is parsed and
                // all its products are cached.
                string LoadProductName(string id)
                {
                    if (productNames.TryGetValue(id, out string resultingText))
                        return resultingText;
                    // Any failure inside the try, such as a missing Hardware.xml entry, malformed
                    // XML or a missing attribute, returns null and caches nothing for that id, so
                    // the next device with the same id tries again.
                    try
                    {
                        // The folder is the text before the first underscore: an id "A_B_C" reads
                        // "A/Hardware.xml".
                        string folderName = id.Split('_')[0];
                        using (var stream = zip[folderName + "/Hardware.xml"].OpenReader())
                        {
                            var doc = XDocument.Load(stream);
                            var ns = doc.Root.Name.Namespace;
                            var translations = new Dictionary<string, string>();
                            // Languages are tried in document order, and only the first one that
                            // matches is used.
                            foreach (var lang in doc.Root.Descendants(ns + "Language")) // there should be exactly one element
                            {
                                // Only two-letter prefixes are compared. An Identifier "de-DE"
                                // matches the cultures "de-AT" and "de". The invariant culture has
                                // an empty Name and matches only an empty prefix.
                                if (((string)lang.Attribute("Identifier")).Split('-')[0] == cultureInfo.Name.Split('-')[0])
                                {
                                    foreach (var t in lang.Descendants(ns + "TranslationElement"))
                                    {
                                        // Only translations whose AttributeName is "Text" count;
                                        // elements without one are skipped.
                                        var translatedText = t.Elements(ns + "Translation").FirstOrDefault(a => (string)a.Attribute("AttributeName") == "Text");
                                        if (translatedText != null)
                                            translations.Add((string)t.Attribute("RefId"), (string)translatedText.Attribute("Text"));
                                    }
                                    // Stop after the first matching language, so a second entry
                                    // for the same language is ignored.
                                    break;
                                }
                            }

                            // Every product in the file is cached, not just the requested one, so
                            // later ids from the same folder hit the cache.
                            foreach (var product in doc.Root.Descendants(ns + "Product")) // there should be exactly one element
                            {
                                string productId = (string)product.Attribute("Id");
                                // The translation wins. The Text attribute is the fallback, and a
                                // product with neither is left out of the cache.
                                if (!translations.TryGetValue(productId, out string itemName))
                                {
                                    itemName = (string)product.Attribute("Text");
                                }
                                if (itemName != null)
                                {
                                    productNames.Add(productId, itemName);
                                }
                            }
                        }
                        // Looked up again because the requested id may not be among the products
                        // of that file, which yields null.
                        return productNames.TryGetValue(id, out resultingText) ? resultingText : null;
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    return null;
                }

                // plain projects
                SecureString password = null;
                // The password is asked for at most once and shared by every protected project.
                // The finally block disposes it on normal exit, on exceptions and on the early
                // null return.
                try
                {
                    // Entries are handled in archive order; a later project overwrites entries for
                    // the same addresses from an earlier one.
                    foreach (var e in zip.Entries)
                    {
                        if (!e.IsDirectory)
                        {
                            // A plain project is "P-" plus four uppercase hex digits as a
                            // top-level folder holding 0.xml, e.g. "P-01AF/0.xml".
                            if (Regex.IsMatch(e.FileName, @"^P-[0-9A-F]{4}/0.xml$"))
                            {
                                using (var stream = e.OpenReader())
                                    pi.LoadFromProject(stream, groupNameFormat, deviceNameFormat, LoadProductName);
                            }
                            else if (getPassword != null && Regex.IsMatch(e.FileName, @"^P-[0-9A-F]{4}.zip$"))
                            {
                                // password protected projects
                                if (password == null)
                                {
                                    // The else-if condition already skips protected projects when
                                    // no delegate is given. If the delegate returns null,
                                    // everything loaded so far is dropped and the method returns
                                    // null.
                                    password = getPassword();
                                    if (password == null)
                                        return null;
                                }

                                // The inner archive is extracted into memory so it can be opened
                                // as a second zip without touching disk.
                                using (var memoryStream = new MemoryStream())
                                {
                                    e.Extract(memoryStream);
                                    // Extract leaves the position at the end; without rewinding,
                                    // ZipFile.Read would find no data.
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    using (var innerZip = Ionic.Zip.ZipFile.Read(memoryStream))
                                    {
                                        // Ionic.Zip takes the password as a plain string, so the
                                        // SecureString is unpacked into UTF-16 text. The unmanaged
                                        // copy is zeroed and freed right away.
                                        var ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(password);
                                        string decryptedPassword = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
                                        System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr);

                                        // The scheme is chosen per inner archive. If any entry
                                        // uses AES-256, a derived password is applied to the whole
                                        // archive; otherwise the raw password is used with
                                        // PkzipWeak.
                                        if (innerZip.Entries.Any(entry => entry.Encryption == Ionic.Zip.EncryptionAlgorithm.WinZipAes256))
                                        {
                                            // AES, derive password
                                            using (var sha256 = new HMACSHA256(Encoding.Unicode.GetBytes(decryptedPassword)))
                                            {
                                                // The loop below computes block one of PBKDF2 with
                                                // HMAC-SHA256 by hand. The HMAC key is the UTF-16
                                                // password, there are 0x10000 = 65536 iterations,
                                                // and the output is 32 bytes, which is one HMAC
                                                // output, so one block is enough.
                                                const uint rounds = 0x10000;
                                                const int keySize = 32;

                                                byte[] salt = Encoding.UTF8.GetBytes("21.project.ets.knx.org");
                                                // The salt is followed by a 4-byte big-endian block
                                                // index. Only the last byte is set, giving 00 00 00
                                                // 01, the index of the first block.
                                                byte[] data = new byte[salt.Length + 4];
                                                salt.CopyTo(data, 0);
                                                data[salt.Length + 3] = 1;
                                                byte[] result = new byte[keySize];
                                                // Round one hashes salt plus index, and each later
                                                // round hashes the previous round's output. Every
                                                // output is XORed into result, which starts zeroed,
                                                // so result is the XOR of all 65536 outputs.
                                                for (uint rnd = 0; rnd < rounds; rnd++)
                                                {
                                                    data = sha256.ComputeHash(data);
                                                    for (uint i = 0; i < keySize; i++)
                                                    {
                                                        result[i] ^= data[i];
                                                    }
                                                }
                                                // The 32 derived bytes are Base64-encoded into 44
                                                // characters, and that text, not the raw bytes,
                                                // becomes the zip password.
                                                innerZip.Password = Convert.ToBase64String(result);
                                            }
                                            innerZip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                                        }
                                        else
                                        {
                                            innerZip.Password = decryptedPassword;
                                            innerZip.Encryption = Ionic.Zip.EncryptionAlgorithm.PkzipWeak;
                                        }

                                        // The project document must be 0.xml at the root of the
                                        // inner archive. It goes through the same LoadFromProject
                                        // and product lookup as plain projects.
                                        using (var stream = innerZip["0.xml"].OpenReader())
                                            pi.LoadFromProject(stream, groupNameFormat, deviceNameFormat, LoadProductName);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Only a password that was actually fetched is disposed; the null-conditional
                    // call covers archives without protected projects.
                    password?.Dispose();
                }
            }
            // Returned even when no entry matched either pattern; the object is then empty.
            return pi;
        }

        #region CSV

        /// <summary>
        /// Load project information from the contents of a CSV file.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        public void LoadFromCsvFile(string fileName)
        {
            // Without a byte order mark StreamReader falls back to UTF-8, so files in other
            // encodings need the overload that takes an Encoding.
            using (var streamReader = new StreamReader(fileName, detectEncodingFromByteOrderMarks: true))
            {
                LoadFromCsvFile(streamReader);
            }
        }

        /// <summary>
        /// Load project information from the contents of a CSV file.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="encoding">The encoding of the file.</param>
        public void LoadFromCsvFile(string fileName, Encoding encoding)
        {
            // This StreamReader overload still detects byte order marks, so a BOM in the file
            // overrides the given encoding.
            using (var streamReader = new StreamReader(fileName, encoding))
            {
                LoadFromCsvFile(streamReader);
            }
        }
        #endregion

        #region XML

        /// <summary>
        /// Load project information from an XML file.
        /// The format is determined automatically.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="groupNameFormat">The group name format string.</param>
        public void LoadFromXmlFile(string fileName, string groupNameFormat = null)
        {
            // XDocument.Load on a TextReader uses the reader's decoding (UTF-8 unless a BOM says
            // otherwise) and not the encoding in the XML declaration.
            using (var streamReader = new StreamReader(fileName))
            {
                LoadFromXmlFile(streamReader, groupNameFormat: groupNameFormat);
            }
        }

        #endregion

        #region Getter interface
        /// <inheritdoc />
        public System.Collections.Generic.IDictionary<ushort, DatapointTypeId> DatapointTypes
        {
            // Returns the live dictionary, not a copy, so changes made through it are seen by
            // GetDatapointTypeId and by later loads.
            get { return _datapointTypeIds; }
        }

        /// <inheritdoc />
        public System.Collections.Generic.IDictionary<ushort, string> GroupNames
        {
            // Live dictionary, as with DatapointTypes; GetGroupName reads the same instance.
            get { return _groupNames; }
        }

        /// <inheritdoc />
        public System.Collections.Generic.IDictionary<ushort, string> DeviceNames
        {
            // Live dictionary, as with DatapointTypes; GetDeviceName reads the same instance.
            get { return _deviceNames; }
        }

        /// <summary>
        /// Add a datapoint type to a group address.
        /// </summary>
        /// <param name="addr">The group address.</param>
        /// <param name="dptid">The datapoint type.</param>
        public void AddDatapointTypeId(ushort addr, DatapointTypeId dptid)
        {
            // The indexer replaces any type already stored for the address. The readers rely on
            // this so that the last source to mention an address wins.
            _datapointTypeIds[addr] = dptid;
        }

        /// <summary>
        /// Add a name to a group address.
        /// </summary>
        /// <param name="addr">The group address.</param>
        /// <param name="name">The name.</param>
        public void AddGroupName(ushort addr, string name)
        {
            // Replaces any existing name; unlike the readers, this method also stores null or
            // empty names.
            _groupNames[addr] = name;
        }

        /// <summary>
        /// Add a name to a device.
        /// </summary>
        /// <param name="addr">The device address.</param>
        /// <param name="name">The name.</param>
        public void AddDeviceName(ushort addr, string name)
        {
            // Replaces any existing name; unlike the readers, this method also stores null or
            // empty names.
            _deviceNames[addr] = name;
        }

        /// <inheritdoc />
        public DatapointTypeId GetDatapointTypeId(ushort groupAddress)
        {
            // Null means no type is known; callers must handle that instead of expecting an
            // exception.
            return _datapointTypeIds.TryGetValue(groupAddress, out DatapointTypeId dptid) ? dptid : null;
        }

        /// <inheritdoc />
        public string GetGroupName(ushort groupAddress)
        {
            // Null for unknown addresses.
            return _groupNames.TryGetValue(groupAddress, out string name) ? name : null;
        }

        /// <inheritdoc />
        public string GetDeviceName(ushort individualAddress)
        {
            // Null for unknown addresses.
            return _deviceNames.TryGetValue(individualAddress, out string name) ? name : null;
        }

        /// <inheritdoc />
        public IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress)
        {
            // Iterator with deferred execution: the lookup runs when the sequence is enumerated,
            // so keys added after the call still show up. It yields zero or one key.
            if (_groupKeys.TryGetValue(groupAddress, out SecureKey key))
                yield return key;
        }

        /// <inheritdoc />
        public IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool)
        {
            // With tool false nothing is yielded. With tool true the source key comes before the
            // destination key, so at most two keys result. If source and destination are the same
            // address, the same key comes twice. Example: a source with a tool key and a
            // destination without one gives one key.
            if (tool)
            {
                if (_deviceToolKeys.TryGetValue(sourceAddress, out SecureKey skey))
                    yield return skey;
                if (_deviceToolKeys.TryGetValue(destAddress, out SecureKey dkey))
                    yield return dkey;
            }
        }

        /// <summary>
        /// Add a key for a group address.
        /// </summary>
        /// <param name="addr">The group address.</param>
        /// <param name="key">The key.</param>
        public void AddGroupKey(ushort addr, SecureKey key)
        {
            // Replaces any earlier key for the address; project and keyring loads both end up
            // here.
            _groupKeys[addr] = key;
        }

        /// <summary>
        /// Add a tool key for a device.
        /// </summary>
        /// <param name="addr">The device address.</param>
        /// <param name="key">The key.</param>
        public void AddDeviceToolKey(ushort addr, SecureKey key)
        {
            // Replaces any earlier tool key for the device.
            _deviceToolKeys[addr] = key;
        }
        #endregion

        #region Keyring
        /// <summary>
        /// Load the content of a Keyring file.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="password">The password for the Keyring.</param>
        public void LoadFromKeyringFile(string fileName, SecureString password)
        {
            // Read with StreamReader defaults: UTF-8 unless a byte order mark says otherwise.
            using (var streamReader = new StreamReader(fileName))
                LoadFromKeyringFile(streamReader, password);
        }
        #endregion
        #endregion

        #region Private methods

        #region knxproj
        /// <summary>
        /// Parses one project document. It takes the first Installation under
        /// Project/Installations, and a missing element on that path makes the Element chain throw
        /// NullReferenceException. Group addresses are read before the topology because devices can
        /// only fill in types for groups already recorded as lacking one.
        /// </summary>
        private void LoadFromProject(Stream stream, string groupNameFormat, string deviceNameFormat, Func<string, string> getProductName)
        {
            var doc = XDocument.Load(stream);
            var ns = doc.Root.Name.Namespace;
            var installation = doc.Root.Element(ns + "Project").Element(ns + "Installations").Element(ns + "Installation");
            var gaElement = installation.Element(ns + "GroupAddresses");

            // Maps each group address element's Id to its numeric address when the definition had
            // no usable datapoint type. It is local to one project document, so references never
            // resolve across projects.
            var groupAddressesWithoutDpt = new Dictionary<string, ushort>();

            if (gaElement != null)
            {
                var groupRangesElement = gaElement.Element(ns + "GroupRanges");
                if (groupRangesElement != null)
                {
                    foreach (var gr in groupRangesElement.Elements(ns + "GroupRange"))
                    {
                        LoadGroupRange(gr, groupNameFormat, groupAddressesWithoutDpt);
                    }
                }
            }

            var topology = installation.Element(ns + "Topology");
            if (topology != null)
            {
                // Unassigned devices get a null line address, so they only contribute datapoint
                // types through their communication objects, not names or tool keys.
                var devices = topology.Element(ns + "UnassignedDevices");
                if (devices != null)
                {
                    foreach (var device in devices.Elements(ns + "DeviceInstance"))
                    {
                        LoadDevice(device, null, deviceNameFormat, groupAddressesWithoutDpt, getProductName);
                    }
                }
                foreach (var area in topology.Elements(ns + "Area"))
                {
                    // The area number goes into the top four bits: area 1 gives 0x1000. A missing
                    // Address attribute makes the uint cast throw.
                    ushort lineAddress = (ushort)((uint)area.Attribute("Address") << 12);
                    foreach (var line in area.Elements(ns + "Line"))
                    {
                        ushort address = (ushort)(lineAddress | ((uint)line.Attribute("Address") << 8));
                        // Devices inside segments and devices placed directly under the line are
                        // both read, with the same line address.
                        foreach (var segment in line.Elements(ns + "Segment"))
                        {
                            foreach (var device in segment.Elements(ns + "DeviceInstance"))
                            {
                                LoadDevice(device, address, deviceNameFormat, groupAddressesWithoutDpt, getProductName);
                            }
                        }
                        foreach (var device in line.Elements(ns + "DeviceInstance"))
                        {
                            LoadDevice(device, address, deviceNameFormat, groupAddressesWithoutDpt, getProductName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a device's name and tool key under its full individual address, and resolves
        /// datapoint types for groups that LoadGroupAddress left without one.
        /// </summary>
        private void LoadDevice(XElement deviceElement, ushort? lineAddress, string deviceNameFormat,
            Dictionary<string, ushort> groupAddressesWithoutDpt, Func<string, string> getProductName)
        {
            var ns = deviceElement.Name.Namespace;

            // Without a line address there is no full device address, so naming and keys are
            // skipped, but communication objects below are still read.
            if (lineAddress != null)
            {
                uint? address = (uint?)deviceElement.Attribute("Address");
                if (address != null)
                {
                    var deviceAddress = (ushort)(lineAddress.Value | address.Value);
                    string deviceName = BuildDeviceName(deviceElement, deviceNameFormat, getProductName);
                    // Empty or missing names are skipped, so they never erase a name stored by an
                    // earlier source.
                    if (!string.IsNullOrEmpty(deviceName))
                        _deviceNames[deviceAddress] = deviceName;
                    var security = deviceElement.Element(ns + "Security");
                    if (security != null)
                    {
                        var toolKey = (string)security.Attribute("ToolKey");
                        if (toolKey != null)
                        {
                            // The ToolKey attribute is only Base64-decoded here. Keys from keyring
                            // files go through DecryptKey instead.
                            AddDeviceToolKey(deviceAddress, new SecureKey(Convert.FromBase64String(toolKey)));
                        }
                    }
                }
            }

            var comObjectRefs = deviceElement.Element(ns + "ComObjectInstanceRefs");
            if (comObjectRefs != null)
            {
                foreach (var comObjectRef in comObjectRefs.Elements(ns + "ComObjectInstanceRef"))
                {
                    // A communication object without a recognisable datapoint type cannot give one
                    // to its groups and is skipped.
                    var dptId = DatapointTypeId.Parse((string)comObjectRef.Attribute("DatapointType"));
                    if (dptId != null)
                    {
                        var connectors = comObjectRef.Element(ns + "Connectors");
                        if (connectors != null)
                        {
                            // Every child of Connectors is read whatever its element name; only
                            // the GroupAddressRefId attribute matters.
                            foreach (var connector in connectors.Elements())
                            {
                                var refId = (string)connector.Attribute("GroupAddressRefId");
                                if (refId != null)
                                {
                                    // The first device that links a still untyped group gives it
                                    // its type. Removing the Id means later devices with a
                                    // different type are ignored, and groups typed in their own
                                    // definition never appear here, so they keep that type.
                                    if (groupAddressesWithoutDpt.TryGetValue(refId, out ushort groupAddress))
                                    {
                                        _datapointTypeIds[groupAddress] = dptId;
                                        groupAddressesWithoutDpt.Remove(refId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks a group range depth-first, handling nested ranges before the range's own
        /// addresses; the order only matters when the same address occurs twice.
        /// </summary>
        private void LoadGroupRange(XElement groupRangeElement, string groupNameFormat, Dictionary<string, ushort> groupAddressesWithoutDpt)
        {
            var ns = groupRangeElement.Name.Namespace;
            foreach (var gr in groupRangeElement.Elements(ns + "GroupRange"))
            {
                LoadGroupRange(gr, groupNameFormat, groupAddressesWithoutDpt);
            }
            foreach (var ga in groupRangeElement.Elements(ns + "GroupAddress"))
            {
                LoadGroupAddress(ga, groupNameFormat, groupAddressesWithoutDpt);
            }
        }

        private void LoadGroupAddress(XElement groupAddressElement, string groupNameFormat, Dictionary<string, ushort> groupAddressesWithoutDpt)
        {
            // The address is stored as a plain number in the attribute. A missing attribute makes
            // the uint cast throw.
            var address = (ushort)(uint)groupAddressElement.Attribute("Address");
            var dptId = DatapointTypeId.Parse((string)groupAddressElement.Attribute("DatapointType"));
            if (dptId == null)
            {
                // Ids are expected to be unique within the document; Dictionary.Add throws
                // ArgumentException on a repeat.
                groupAddressesWithoutDpt.Add((string)groupAddressElement.Attribute("Id"), address);
            }
            else
            {
                _datapointTypeIds[address] = dptId;
            }
            // Empty names are not stored, leaving any earlier name for the address.
            string groupName = BuildGroupName(groupAddressElement, groupNameFormat);
            if (!string.IsNullOrEmpty(groupName))
                _groupNames[address] = groupName;
            var key = (string)groupAddressElement.Attribute("Key");
            if (key != null)
            {
                // The group key is stored after Base64 decoding only, with no decryption step.
                AddGroupKey(address, new SecureKey(Convert.FromBase64String(key)));
            }
        }

        /// <summary>
        /// Matches placeholders like "{Name}" or "{^Name}". Each caret moves one group range up
        /// from the address, and the attribute name is word characters only.
        /// </summary>
        static private readonly Regex GroupNameFormatRegex = new Regex(@"\{(?<p>\^*)(?<a>\w+)\}");
        /// <summary>
        /// Device placeholders have no caret levels and always read attributes of the device
        /// element itself.
        /// </summary>
        static private readonly Regex DeviceNameFormatRegex = new Regex(@"\{(?<a>\w+)\}");

        /// <summary>
        /// Expands the format against the address element and its enclosing ranges. For an address
        /// "Kitchen" inside a range "Lights", the format "{^Name} - {Name}" gives "Lights -
        /// Kitchen".
        /// </summary>
        private static string BuildGroupName(XElement groupAddressElement, string groupNameFormat)
        {
            // A null or empty format falls back to the raw Name attribute, which may itself be
            // null.
            if (string.IsNullOrEmpty(groupNameFormat))
                return (string)groupAddressElement.Attribute("Name");
            return GroupNameFormatRegex.Replace(groupNameFormat, m =>
            {
                int level = m.Groups["p"].Value.Length;
                var element = groupAddressElement;
                // Each step up must land on an element whose local name is GroupRange; otherwise
                // the placeholder becomes "". For an address directly in a top-level range,
                // "{^^Name}" fails at the second step, whose parent is GroupRanges.
                for (int t = 0; t < level && element != null; t++)
                {
                    element = element.Parent;
                    if (element != null && element.Name.LocalName != "GroupRange")
                        element = null;
                }

                if (element == null)
                    return "";

                var attributeName = m.Groups["a"].Value;
                // A missing attribute expands to "", so a format made only of missing placeholders
                // yields an empty name, which callers skip.
                return (string)element.Attribute(attributeName) ?? "";
            });
        }

        /// <summary>
        /// Builds a device display name, either from attribute fallbacks or from a placeholder
        /// format.
        /// </summary>
        private static string BuildDeviceName(XElement deviceElement, string deviceNameFormat, Func<string, string> getProductName)
        {
            // Only null selects the fallback chain. An empty format expands to "", which
            // LoadDevice then does not store.
            if (deviceNameFormat == null)
            {
                string name = (string)deviceElement.Attribute("Name");
                if (string.IsNullOrEmpty(name))
                {
                    name = (string)deviceElement.Attribute("Description");
                }
                // The product name is the last resort and is looked up only when neither Name nor
                // Description has text.
                if (string.IsNullOrEmpty(name) && getProductName != null)
                {
                    name = getProductName((string)deviceElement.Attribute("ProductRefId"));
                }
                return name;
            }
            return DeviceNameFormatRegex.Replace(deviceNameFormat, m =>
            {
                string attributeName = m.Groups["a"].Value;
                string name = (string)deviceElement.Attribute(attributeName);
                // Only the "{Name}" placeholder falls back to the product name. For "{Name}
                // ({Description})" on a device without a Name, the product name is followed by the
                // description.
                if (string.IsNullOrEmpty(name) && attributeName == "Name" && getProductName != null)
                {
                    name = getProductName((string)deviceElement.Attribute("ProductRefId"));
                }
                return name ?? "";
            });
        }
        #endregion

        #region CSV file
        /// <summary>
        /// The first line that contains a tab, comma or semicolon fixes the separator and the
        /// column roles; every line, that first one included, is then read as a data row.
        /// </summary>
        private void LoadFromCsvFile(TextReader reader)
        {
            // '\0' means the separator is not known yet. A line with none of the candidates leaves
            // it unset, so the next line is tried as a header.
            char separator = '\0';
            string lineBuffer;
            // int.MaxValue marks a column that was not found. Each later bounds test "index <
            // columns.Length" fails for it, so missing columns are skipped without extra checks.
            int indexAddress = int.MaxValue;
            int indexName = int.MaxValue;
            int indexDatatype = int.MaxValue;
            int indexElvisType = int.MaxValue;
            while ((lineBuffer = reader.ReadLine()) != null)
            {
                // determine column and separator
                if (separator == '\0')
                {
                    // The most frequent candidate wins: "Address;Name;DPT" has two semicolons, so
                    // ';' is chosen. On a tie, the character that occurs first in the line wins,
                    // because GroupBy keeps first-seen order and OrderByDescending is stable.
                    separator = lineBuffer.Where(a => "\t,;".Contains(a)).GroupBy(a => a).OrderByDescending(a => a.Count()).Select(a => a.Key).FirstOrDefault();
                    // Splitting ignores quoting, so a separator inside a quoted field still splits
                    // it. Spaces and double quotes are trimmed from each cell.
                    string[] headers = lineBuffer.Split(separator).Select(a => a.Trim(' ', '"')).ToArray();
                    for (int i = 0; i < headers.Length; i++)
                    {
                        // For each role the first matching header is kept; address headers must
                        // match exactly, including case.
                        if (indexAddress == int.MaxValue)
                        {
                            if (headers[i].Equals("Address") ||
                                headers[i].Equals("Adresse"))
                                indexAddress = i;
                        }
                        if (indexName == int.MaxValue)
                        {
                            // Any header containing "name" or "Name" qualifies, e.g. "Group name"
                            // or "DeviceName", as does a header exactly "Sub".
                            if (headers[i].Contains("name") ||
                                headers[i].Contains("Name") ||
                                headers[i] == "Sub")
                                indexName = i;
                        }
                        if (indexDatatype == int.MaxValue)
                        {
                            if (headers[i].Equals("DatapointType") ||
                                headers[i].Equals("Datenpunkttyp") ||
                                headers[i] == "DPT")
                                indexDatatype = i;
                        }
                        // A "Typ" column marks address cells that hold lists and type labels that
                        // ConvertFromElvis2DatapointTypeName understands.
                        if (indexElvisType == int.MaxValue &&
                            headers[i].Equals("Typ"))
                            indexElvisType = i;
                    }

                    // Without an address header, fixed columns 0, 1 and 2 are used and replace any
                    // name or type column found; the "Typ" index is kept.
                    if (indexAddress == int.MaxValue)
                    {
                        // take (first) three columns by default
                        indexAddress = 0;
                        indexName = 1;
                        indexDatatype = 2;
                    }
                }
                // The header line passes through here as well. Its address cell, such as
                // "Address", fails to parse and adds nothing, while in a file without headers the
                // first line holds data and is loaded.
                if (separator != '\0')
                {
                    string[] columns = lineBuffer.Split(separator).Select(a => a.Trim(' ', '"')).ToArray();
                    if (indexAddress < columns.Length)
                    {
                        string addressString = columns[indexAddress];
                        if (indexElvisType != int.MaxValue)
                        {
                            // use first address of address list (Elvis!)
                            addressString = addressString.Split(';').First();
                            // Only the first entry of a ';' list is used, and a leading '>' is
                            // removed: a cell "A;B" becomes "A" and ">A" becomes "A".
                            if (addressString.StartsWith(">"))
                                // P5000i 7-Segment
                                addressString = addressString.Substring(1);
                        }
                        // A text that parses as a group address is taken as one, so the individual
                        // address parse is tried only after that fails.
                        if (AddressConverter.TryParseAsGroupAddress(addressString, out ushort groupAddress))
                        {
                            if (indexName < columns.Length)
                            {
                                string groupName = columns[indexName];
                                if (!string.IsNullOrEmpty(groupName))
                                    _groupNames[groupAddress] = groupName;
                            }
                            // A datapoint type column wins. The "Typ" label is used only when the
                            // type index is beyond the row, for example when no type header
                            // exists.
                            if (indexDatatype < columns.Length)
                            {
                                if (DatapointTypeId.TryParse(columns[indexDatatype], out DatapointTypeId dptId))
                                    _datapointTypeIds[groupAddress] = dptId;
                            }
                            else if (indexElvisType < columns.Length)
                            {
                                // Labels the mapping does not know yield null, so the address
                                // keeps any earlier type.
                                var dptId = ConvertFromElvis2DatapointTypeName(columns[indexElvisType]);
                                if (dptId != null)
                                    _datapointTypeIds[groupAddress] = dptId;
                            }
                        }
                        else if (AddressConverter.TryParseAsIndividualAddress(addressString, out ushort deviceAddress))
                        {
                            // Device rows only set names; type cells are ignored for them.
                            if (indexName < columns.Length)
                            {
                                string deviceName = columns[indexName];
                                if (!string.IsNullOrEmpty(deviceName))
                                    _deviceNames[deviceAddress] = deviceName;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps fixed type labels, German and English variants alike, to datapoint types. Most map
        /// to a main number with -1 as second argument; "EIB Scaling" and "EIB Stellung" use 5 and
        /// 1. Unknown labels give null.
        /// </summary>
        private static DatapointTypeId ConvertFromElvis2DatapointTypeName(string type)
        {
            switch (type)
            {
                case "EIB Flanke":
                case "EIB Pulse":
                    return new DatapointTypeId(1, -1);
                case "EIB Dimmer":
                case "EIB Dimming":
                    return new DatapointTypeId(3, -1);
                case "EIB Text":
                    return new DatapointTypeId(16, -1);
                case "EIB Zeichen":
                case "EIB Character":
                    return new DatapointTypeId(4, -1);
                case "EIB Zähler-32s":
                case "EIB Counter-32s":
                    return new DatapointTypeId(13, -1);
                case "EIB Zähler-32u":
                case "EIB Counter-32u":
                    return new DatapointTypeId(12, -1);
                case "EIB Zähler-16s":
                case "EIB Counter-16s":
                    return new DatapointTypeId(8, -1);
                case "EIB Zähler-16u":
                case "EIB Counter-16u":
                    return new DatapointTypeId(7, -1);
                case "EIB Zähler-8s":
                case "EIB Counter-8s":
                    return new DatapointTypeId(6, -1);
                case "EIB Zähler-8u":
                case "EIB Counter-8u":
                    return new DatapointTypeId(5, -1);
                case "EIB Wert-32":
                case "EIB Value-32":
                    return new DatapointTypeId(14, -1);
                case "EIB Wert-16":
                case "EIB Value-16":
                    return new DatapointTypeId(9, -1);
                case "EIB Scaling":
                case "EIB Stellung":
                    return new DatapointTypeId(5, 1);
                case "EIB Datum":
                case "EIB Date":
                    return new DatapointTypeId(11, -1);
                case "EIB Uhrzeit":
                case "EIB Time":
                    return new DatapointTypeId(10, -1);
                case "EIB Priorität":
                case "EIB Priority":
                    return new DatapointTypeId(2, -1);
                case "EIB Switching":
                case "EIB Schalter":
                    return new DatapointTypeId(1, -1);
                default:
                    return null;
            }
        }
        #endregion

        #region XML file
        /// <summary>
        /// Picks the XML reader by the root element. A root that matches neither layout loads
        /// nothing and throws nothing, while malformed XML makes XDocument.Load throw.
        /// </summary>
        private void LoadFromXmlFile(TextReader reader, string groupNameFormat)
        {
            var doc = XDocument.Load(reader);
            if (doc.Root == null)
                throw new FileFormatException();
            // The export root must carry this exact namespace; the same local name without it is
            // not recognised.
            XNamespace exportNs = "http://knx.org/xml/ga-export/01";
            if (doc.Root.Name == exportNs + "GroupAddress-Export")
            {
                LoadFromGroupAddressExportXml(doc, groupNameFormat);
            }
            else if (doc.Root.Name == "tables")
            {
                // The table layout is recognised by a root named "tables" with no namespace.
                LoadFromElvis2ExportXml(doc);
            }
        }

        private void LoadFromGroupAddressExportXml(XDocument doc, string groupNameFormat)
        {
            XNamespace exportNs = "http://knx.org/xml/ga-export/01";

            // Descendants finds group addresses at any nesting depth, so their range ancestors are
            // available to caret placeholders in BuildGroupName.
            foreach (var groupAddressElement in doc.Root.Descendants(exportNs + "GroupAddress"))
            {
                // Addresses here are text parsed by AddressConverter, not numbers as in project
                // files; entries that do not parse are skipped entirely.
                if (AddressConverter.TryParseAsGroupAddress((string)groupAddressElement.Attribute("Address"), out ushort address))
                {
                    string groupName = BuildGroupName(groupAddressElement, groupNameFormat);
                    if (!string.IsNullOrEmpty(groupName))
                        _groupNames[address] = groupName;
                    var dptString = (string)groupAddressElement.Attribute("DPTs");
                    if (!string.IsNullOrEmpty(dptString))
                    {
                        // Only the first entry of the space-separated list is parsed: for "A B"
                        // just "A" is tried, and if it fails no type is stored.
                        if (DatapointTypeId.TryParse(dptString.Split(' ')[0], out DatapointTypeId dptId))
                            _datapointTypeIds[address] = dptId;
                    }
                }
            }
        }

        /// <summary>
        /// Reads three tables found by their name attribute. Ports select the datapoints to accept,
        /// the type table maps type ids to datapoint types, and the datapoint table gives
        /// addresses, names and type references.
        /// </summary>
        private void LoadFromElvis2ExportXml(XDocument doc)
        {
            XElement datapointTable = doc.Root.Elements("table").FirstOrDefault(a => (string)a.Attribute("name") == "Datapoint");
            if (datapointTable != null)
            {
                // Ids of accepted ports. Without a Port table the set stays empty and no datapoint
                // row is accepted.
                var hashSetOfKnxPortIds = new HashSet<string>();
                var portTable = doc.Root.Elements("table").FirstOrDefault(a => (string)a.Attribute("name") == "Port");
                if (portTable != null)
                {
                    foreach (XElement row in portTable.Element("rows").Elements("row"))
                    {
                        string id = (string)row.Attribute("id");
                        // A port is accepted only when its Server column equals this text exactly.
                        if (row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "Server")?.Value == "Elvis.ElvisEibFalcon.1")
                        {
                            hashSetOfKnxPortIds.Add(id);
                        }
                    }
                }

                // Type row id to datapoint type; rows whose ServerInfo yields no type are left
                // out, so references to them give a name only.
                var datapointTypes = new Dictionary<string, DatapointTypeId>();
                var datapointTypeTable = doc.Root.Elements("table").FirstOrDefault(a => (string)a.Attribute("name") == "DatapointType");
                if (datapointTypeTable != null)
                {
                    foreach (XElement row in datapointTypeTable.Element("rows").Elements("row"))
                    {
                        string id = (string)row.Attribute("id");
                        // A missing ServerInfo column becomes "", which the pattern does not
                        // match.
                        string serverInfo = row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "ServerInfo")?.Value ?? "";
                        // Extracts a main number and an optional sub-number. "EIS 10.1" gives main
                        // 10, sub 1, and the switch below maps that to type 8 with -1.
                        var match = Regex.Match(serverInfo, @"EIS (?<m>\d+)(\.(?<s>\d+))?");
                        if (match.Success)
                        {
                            DatapointTypeId dpt = null;
                            var main = Convert.ToInt32(match.Groups["m"].Value);
                            // Main numbers not listed here, such as 12 or anything above 15, leave
                            // dpt null and add no entry.
                            switch (main)
                            {
                                case 1:
                                case 7:
                                    dpt = new DatapointTypeId(1, -1); // Switch
                                    break;
                                case 2:
                                    dpt = new DatapointTypeId(3, -1); // Dimming
                                    break;
                                case 3:
                                    dpt = new DatapointTypeId(10, -1); // Time
                                    break;
                                case 4:
                                    dpt = new DatapointTypeId(11, -1); // Date
                                    break;
                                case 5:
                                    dpt = new DatapointTypeId(9, -1); // Float16
                                    break;
                                case 6:
                                    dpt = new DatapointTypeId(5, 1); // Scaling
                                    break;
                                case 8:
                                    dpt = new DatapointTypeId(2, -1); // Priority
                                    break;
                                case 9:
                                    dpt = new DatapointTypeId(14, -1); // Float32
                                    break;
                                case 10:
                                    // Mains 10, 11 and 14 need a sub-number of 0 or 1; plain "EIS
                                    // 10" or "EIS 10.2" yields no type.
                                    if (match.Groups["s"].Success)
                                    {
                                        switch (Convert.ToInt32(match.Groups["s"].Value))
                                        {
                                            case 0:
                                                dpt = new DatapointTypeId(7, -1); // unsigned int
                                                break;
                                            case 1:
                                                dpt = new DatapointTypeId(8, -1); // signed int
                                                break;
                                        }
                                    }
                                    break;
                                case 11:
                                    if (match.Groups["s"].Success)
                                    {
                                        switch (Convert.ToInt32(match.Groups["s"].Value))
                                        {
                                            case 0:
                                                dpt = new DatapointTypeId(12, -1); // unsigned int
                                                break;
                                            case 1:
                                                dpt = new DatapointTypeId(13, -1); // signed int
                                                break;
                                        }
                                    }
                                    break;
                                case 13:
                                    dpt = new DatapointTypeId(4, -1); // Character
                                    break;
                                case 14:
                                    if (match.Groups["s"].Success)
                                    {
                                        switch (Convert.ToInt32(match.Groups["s"].Value))
                                        {
                                            case 0:
                                                dpt = new DatapointTypeId(5, -1); // unsigned int
                                                break;
                                            case 1:
                                                dpt = new DatapointTypeId(6, -1); // signed int
                                                break;
                                        }
                                    }
                                    break;
                                case 15:
                                    dpt = new DatapointTypeId(16, -1); // String
                                    break;
                            }
                            if (dpt != null)
                            {
                                // Row ids must be unique; Dictionary.Add throws ArgumentException
                                // on a repeat.
                                datapointTypes.Add(id, dpt);
                            }
                        }
                    }
                }

                // Each datapoint row is kept only if it has a TechAddress and its port is in the
                // accepted set.
                foreach (XElement row in datapointTable.Element("rows").Elements("row"))
                {
                    string groupAddressString = row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "TechAddress")?.Value;
                    if (groupAddressString != null)
                    {
                        // The port is referenced through the idref attribute of the PortID column,
                        // not the column text.
                        string portId = (string)row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "PortID")?.Attribute("idref");
                        if (portId != null && hashSetOfKnxPortIds.Contains(portId))
                        {
                            string name = row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "Name")?.Value;
                            string dptId = (string)row.Elements("col").FirstOrDefault(a => (string)a.Attribute("name") == "DatapointTypeID")?.Attribute("idref");
                            // ignore all but first address
                            groupAddressString = groupAddressString.Split(';').First();
                            // As in the CSV reader, only the first ';' entry counts and a leading
                            // '>' is removed before parsing.
                            if (groupAddressString.StartsWith(">"))
                                // P5000i 7-Segment
                                groupAddressString = groupAddressString.Substring(1);
                            if (AddressConverter.TryParseAsGroupAddress(groupAddressString, out ushort address))
                            {
                                if (!string.IsNullOrEmpty(name))
                                    _groupNames[address] = name;
                                // A row whose type reference is missing or unknown still sets the
                                // name.
                                if (dptId != null && datapointTypes.TryGetValue(dptId, out DatapointTypeId dpt))
                                    _datapointTypeIds[address] = dpt;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region KNX keyring
        /// <summary>
        /// Reads a keyring. The fixed IV and the decryption key are derived first, then every group
        /// key and device tool key is decrypted with them.
        /// </summary>
        private void LoadFromKeyringFile(TextReader reader, SecureString password)
        {
            var doc = XDocument.Load(reader);
            XNamespace ns = "http://knx.org/xml/keyring/1";
            // A missing root or a root with another name or namespace throws FileFormatException
            // before any key is read.
            if (doc.Root == null || doc.Root.Name != ns + "Keyring")
                throw new FileFormatException();

            // get initialization vector
            string created = (string)doc.Root.Attribute("Created");
            byte[] fixedIv;
            using (var sha = SHA256.Create())
            {
                // The IV is the first 16 bytes of the SHA-256 hash of the ASCII Created text, so
                // every key in one file shares it. A missing Created attribute makes GetBytes
                // throw ArgumentNullException.
                fixedIv = sha.ComputeHash(Encoding.ASCII.GetBytes(created)).Take(16).ToArray();
            }

            // derive encryption key from password
            byte[] encryptionKey;
            // The password is unpacked into an unmanaged ANSI buffer. One byte is copied per
            // character, password.Length in all.
            var ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocAnsi(password);
            byte[] passwordChars = null;
            try
            {
                passwordChars = new byte[password.Length];
                System.Runtime.InteropServices.Marshal.Copy(ptr, passwordChars, 0, password.Length);
                // PBKDF2 through Rfc2898DeriveBytes with SHA-256, a fixed salt text and 65536
                // iterations. 16 bytes are taken, so DecryptKey runs AES with a 128-bit key.
                using (var deriveBytes = new Rfc2898DeriveBytes(passwordChars,
                    System.Text.Encoding.UTF8.GetBytes("1.keyring.ets.knx.org"), 65536, HashAlgorithmName.SHA256))
                {
                    encryptionKey = deriveBytes.GetBytes(16);
                }
            }
            finally
            {
                // The managed copy is cleared and the unmanaged buffer zeroed and freed on every
                // path, including a failed derivation.
                if (passwordChars != null)
                    Array.Clear(passwordChars, 0, passwordChars.Length);
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocAnsi(ptr);
            }

            // get group keys
            var groupAddressesElement = doc.Root.Element(ns + "GroupAddresses");
            if (groupAddressesElement != null)
            {
                foreach (var groupKeyElement in groupAddressesElement.Elements(ns + "Group"))
                {
                    // Group addresses in the keyring are numeric attributes; a missing Address
                    // makes the cast throw.
                    var groupAddress = (ushort)(uint)groupKeyElement.Attribute("Address");
                    var key = (string)groupKeyElement.Attribute("Key");
                    if (key != null)
                    {
                        // Each encrypted key is Base64-decoded and then decrypted with the shared
                        // key and IV.
                        AddGroupKey(groupAddress, DecryptKey(Convert.FromBase64String(key), encryptionKey, fixedIv));
                    }
                }
            }

            // get tool keys
            var devicesElement = doc.Root.Element(ns + "Devices");
            if (devicesElement != null)
            {
                foreach (var deviceElement in devicesElement.Elements(ns + "Device"))
                {
                    var strAddress = (string)deviceElement.Attribute("IndividualAddress");
                    if (strAddress != null)
                    {
                        // Device addresses here are text; devices whose address does not parse are
                        // skipped.
                        if (AddressConverter.TryParseAsIndividualAddress(strAddress, out ushort address))
                        {
                            var toolKey = (string)deviceElement.Attribute("ToolKey");
                            if (toolKey != null)
                            {
                                AddDeviceToolKey(address, DecryptKey(Convert.FromBase64String(toolKey), encryptionKey, fixedIv));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts with AES-CBC and no padding, so the input length must be a multiple of 16
        /// bytes, e.g. one 16-byte block, or FlushFinalBlock throws CryptographicException. The
        /// output has the same length as the input and is wrapped in a SecureKey.
        /// </summary>
        internal static SecureKey DecryptKey(byte[] encryptedData, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.BlockSize = 128;
                aes.Padding = PaddingMode.None;
                // The key size follows the key length in bits, 16 bytes giving 128, and is set
                // before the key itself.
                aes.KeySize = 8 * key.Length;
                aes.Key = key;
                aes.IV = iv;
                using (var cms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(cms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encryptedData, 0, encryptedData.Length);
                        // FlushFinalBlock pushes the last block into the memory stream, so ToArray
                        // returns the complete plaintext.
                        cs.FlushFinalBlock();
                        return new SecureKey(cms.ToArray());
                    }
                }
            }
        }

        #endregion

        #endregion

    }
}
