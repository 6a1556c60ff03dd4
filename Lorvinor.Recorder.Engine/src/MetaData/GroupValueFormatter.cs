/*
 * Turns raw KNX group payloads into display text or typed values for a datapoint type id, with one
 * cached formatter per culture. GetAsync loads the KNX master XML through KnxMasterData and a
 * culture-specific dpttexts file, then builds one formatter delegate per subtype from its Format
 * element. In that delegate each field becomes a reader at a bit offset, and translations override
 * bit and enumeration texts. Format tries those delegates, then DptFactory decoders, then hex;
 * IsValid and GetCanonicalValue use DptFactory alone. A one-byte payload holds the value itself;
 * longer payloads have their first byte skipped before decoding.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Xml.Linq;

using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;

using Knx.Falcon;
using Knx.Falcon.ApplicationData.DatapointTypes;
using Knx.Falcon.ApplicationData.MasterData;

using JetBrains.Annotations;

namespace Lorvinor.Recorder.Engine.MetaData;

/// <summary>
/// Responsible for formatting a group value
/// </summary>
public sealed class GroupValueFormatter : IGroupValueFormatter
{
    /// <summary>
    /// Shared decoder registry used by IsValid and GetCanonicalValue, and as the second choice in
    /// Format.
    /// </summary>
    [NotNull]
    private static readonly DptFactory DptFactory = DptFactory.Default;

    [NotNull]
    private readonly CultureInfo _cultureInfo;

    /// <summary>
    /// Keyed by subtype id; empty when no master data was found, so Format then relies on
    /// DptFactory and hex alone.
    /// </summary>
    [CanBeNull]
    private readonly Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>> _datapointTypeInfo;

    /// <summary>
    /// Cache of formatters by culture, shared across threads and guarded by locking the dictionary
    /// itself.
    /// </summary>
    [NotNull]
    private static readonly Dictionary<CultureInfo, GroupValueFormatter> _instances = new Dictionary<CultureInfo, GroupValueFormatter>();

    private static string BaseDir => AppContext.BaseDirectory;

    /// <summary>
    /// Returns the culture-neutral dpttexts.txt if it exists in the base directory. Otherwise it
    /// walks the culture chain from specific to neutral: for de-CH it tries dpttexts.de-CH.txt,
    /// then dpttexts.de.txt. It stops at the invariant culture and returns null when no file
    /// exists.
    /// </summary>
    public static string GetTranslationFile([NotNull] CultureInfo cultureInfo)
    {
        string checkFile = Path.Combine(BaseDir, "dpttexts.txt");
        if (File.Exists(checkFile))
            return checkFile;

        CultureInfo parentCultureInfo = cultureInfo;
        // The parent of a neutral culture is the invariant culture, so the loop ends; passing the
        // invariant culture skips the loop entirely.
        while (!parentCultureInfo.Equals(CultureInfo.InvariantCulture))
        {
            checkFile = Path.Combine(BaseDir, $"dpttexts.{parentCultureInfo.Name}.txt");
            if (File.Exists(checkFile))
                return checkFile;

            parentCultureInfo = parentCultureInfo.Parent;
        }

        return null;
    }

    /// <summary>
    /// Factory method to instantiate the class asynchronously using the current thread culture info
    /// </summary>
    /// <returns></returns>
    public static Task<GroupValueFormatter> GetAsync()
    {
        return GetAsync(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Factory method to instantiate the class asynchronously using a specific culture info
    /// </summary>
    /// <returns></returns>
    public static async Task<GroupValueFormatter> GetAsync([NotNull] CultureInfo cultureInfo)
    {
        // Check if an instance for the given culture exists and return it if so
        lock (_instances)
        {
            // The lock is released before the await below, since await is not allowed inside a
            // lock block.
            if (_instances.TryGetValue(cultureInfo, out GroupValueFormatter result))
                return result;
        }

        // Retrieve the KNX master data
        XDocument knxMaster = await KnxMasterData.GetKnxMasterData();
        // Without master data, a formatter with an empty table is returned and not cached, so a
        // later call tries loading again.
        if (knxMaster == null)
            return new GroupValueFormatter(cultureInfo, new Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>>());

        // Create or get an instance of the formatter
        GroupValueFormatter groupValueFormatter = await CreateAsync(knxMaster, GetTranslationFile(cultureInfo), cultureInfo);
        // Concurrent first calls for one culture can each build a formatter; TryAdd keeps the
        // first one in the cache, while each caller still returns the instance it built.
        lock (_instances)
        {
            _instances.TryAdd(cultureInfo, groupValueFormatter);
        }

        return groupValueFormatter;
    }

    private GroupValueFormatter([NotNull] CultureInfo cultureInfo, Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>> datapointTypeInfo)
    {
        _cultureInfo = cultureInfo;
        _datapointTypeInfo = datapointTypeInfo;
    }

    /// <summary>
    /// Builds an uncached formatter from the given document; translationFile may be null or point
    /// to a missing file, in which case the master-data texts are kept.
    /// </summary>
    public static async Task<GroupValueFormatter> CreateAsync(XDocument knxMaster, string translationFile, CultureInfo cultureInfo)
    {
        Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>> datapointTypeInfo = await LoadDatapointTypeInfoFromKnxMasterAsync(knxMaster, translationFile);

        return new GroupValueFormatter(cultureInfo, datapointTypeInfo);
    }

    /// <summary>
    /// Checks payload length against the DptFactory type size. Up to 6 bits, the value must sit in
    /// a single byte; otherwise one leading byte plus the rounded-up byte count is expected. A
    /// 16-bit type needs 1 + (16 + 7) / 8 = 3 bytes and an 8-bit type needs 2. Returns null when
    /// DptFactory does not know the main type.
    /// </summary>
    public bool? IsValid(byte[] rawData, DatapointTypeId dptid)
    {
        DatapointType dpt = DptFactory.GetDatapointType(dptid.Type);
        if (dpt != null)
        {
            if (dpt.SizeInBit <= 6)
            {
                if (rawData.Length != 1)
                    return false;
            }
            else if (rawData.Length != 1 + (dpt.SizeInBit + 7) / 8)
            {
                return false;
            }

            return true;
        }

        // No information whether the data can be formatted or not
        return null;
    }

    [CanBeNull]
    public object GetCanonicalValue(byte[] rawData, DatapointTypeId dptid)
    {
        // Returns rawData itself when the type is unknown or the decoder yields null, so callers
        // may get a byte array instead of a decoded value.
        DptBase dpt = DptFactory.Get(dptid.Type, dptid.SubType);
        if (dpt != null)
        {
            GroupValue gv;
            // One byte is decoded as a packed value of the type's bit size; longer payloads drop
            // the first byte and decode the rest.
            if (rawData.Length == 1)
            {
                gv = new GroupValue(rawData[0], (int)dpt.SizeInBit);
            }
            else
            {
                gv = new GroupValue(rawData.Skip(1).ToArray());
            }

            object v = dpt.ToValue(gv);
            if (v != null)
                return v;
        }

        return rawData;
    }

    public string Format(byte[] rawData, DatapointTypeId dptid)
    {
        // The original length is kept because rawData is replaced below, and the DptFactory branch
        // must still know whether the value was packed into one byte.
        var saveLength = rawData.Length;

        // Skip the first byte for the following checks, because this may need to fetch the correct dpt size (e.g. for 1 bit values)
        if (rawData.Length > 1)
            rawData = rawData.Skip(1).ToArray();

        if (dptid != null)
        {
            if (_datapointTypeInfo != null)
            {
                // Looks up the exact subtype first, then a type-wide entry with subtype -1; a
                // delegate that returns null also falls through to DptFactory.
                if (_datapointTypeInfo.TryGetValue(dptid, out Func<byte[], CultureInfo, string> fmt) ||
                     _datapointTypeInfo.TryGetValue(new DatapointTypeId(dptid.Type, -1), out fmt))
                {
                    if (fmt != null)
                    {
                        // Delegates receive the trimmed bytes, so their bit offsets count from the
                        // first byte after the skipped one, or within the single byte for short
                        // types.
                        string res = fmt(rawData, _cultureInfo);
                        if (res != null)
                            return res;
                    }
                }
            }

            DptBase dpt = DptFactory.Get(dptid.Type, dptid.SubType);
            if (dpt != null)
            {
                GroupValue gv;
                if (saveLength == 1)
                {
                    gv = new GroupValue(rawData[0], (int)dpt.SizeInBit);
                }
                else
                {
                    gv = new GroupValue(rawData);
                }

                object v = dpt.ToValue(gv);
                if (v != null)
                    return v.ToString() ?? "";
            }
        }

        // Uppercase hex of the bytes after trimming, e.g. payload 00 0C 1A gives 0C1A; this is
        // also the result when dptid is null.
        return Convert.ToHexString(rawData);
    }

    #region Private helper methods

    /// <summary>
    /// Parses key/value lines. The separator is the first tab, semicolon or comma on the first line
    /// that contains one, and it stays fixed for the rest of the text. Keys and values are trimmed,
    /// so the line "X ; Off|On" maps X to Off|On.
    /// </summary>
    private static async Task<Dictionary<string, string>> LoadTranslationFileAsync(string fileName)
    {
        var result = new Dictionary<string, string>();

        using (var reader = new StreamReader(fileName))
        {
            char sep = '\0';
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Until a separator is found, splitting on the zero character leaves the line
                // whole, so that line is skipped.
                if (sep == '\0')
                    sep = line.FirstOrDefault(a => a == '\t' || a == ';' || a == ',');

                var kvt = line.Split(sep);
                // Lines with no separator or with several separators are ignored, so values
                // containing the separator are dropped; a repeated key makes Dictionary.Add throw.
                if (kvt.Length == 2)
                    result.Add(kvt[0].Trim(), kvt[1].Trim());
            }
        }

        return result;
    }

    /// <summary>
    /// Walks MasterData/DatapointTypes/DatapointType in the root element's namespace and maps each
    /// DatapointSubtype id to the formatter built from its Format element. Subtypes without a
    /// Format element, or whose Format yields no single readable field, are left out. A repeated
    /// subtype id makes Add throw.
    /// </summary>
    [NotNull, ItemNotNull]
    private static async Task<Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>>> LoadDatapointTypeInfoFromKnxMasterAsync([NotNull] XDocument doc, string translationFile)
    {
        Dictionary<string, string> translations = null;
        if (translationFile != null && File.Exists(translationFile))
        {
            translations = await LoadTranslationFileAsync(translationFile);
        }

        var result = new Dictionary<DatapointTypeId, Func<byte[], CultureInfo, string>>();

        var ns = doc.Root.Name.Namespace;

        XElement dataPointTypesElement = doc.Root.Element(ns + "MasterData")?.Element(ns + "DatapointTypes");
        if (dataPointTypesElement != null)
        {
            // Registry of field elements by Id, shared across all types so a RefType can point to
            // a field declared in an earlier Format; a repeated Id throws.
            var datapointParseInfo = new Dictionary<string, XElement>();
            foreach (XElement dataPointTypeElement in dataPointTypesElement.Elements(ns + "DatapointType"))
            {
                var _ = DatapointTypeId.Parse((string)dataPointTypeElement.Attribute("Id"));

                // The explicit uint conversion throws when SizeInBit is missing or not numeric;
                // the value sets the start offset for short types.
                var sizeInBit = (uint)dataPointTypeElement.Attribute("SizeInBit");

                bool? typeDefault = (bool?)dataPointTypeElement.Attribute("Default");

                XElement subTypes = dataPointTypeElement.Element(ns + "DatapointSubtypes");
                if (subTypes != null)
                {
                    foreach (XElement subtypeElement in subTypes.Elements(ns + "DatapointSubtype"))
                    {
                        DatapointTypeId subtypeId = DatapointTypeId.Parse((string)subtypeElement.Attribute("Id"));
                        if (subtypeId != null)
                        {
                            bool? subtypeDefault = (bool?)subtypeElement.Attribute("Default");

                            XElement dataElement = subtypeElement.Element(ns + "Format");
                            if (dataElement != null)
                            {
                                Func<byte[], CultureInfo, string> datapointTypeInfo = CreateDatapointTypeInfo(dataElement, sizeInBit, datapointParseInfo, translations);
                                if (datapointTypeInfo != null)
                                {
                                    result.Add(subtypeId, datapointTypeInfo);
                                }
                            }
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Reads Format children in order, tracking each field's start bit. Types of 6 bits or less
    /// start at 8 - sizeInBit, aligning fields to the low bits of the single byte, so a 1-bit type
    /// starts at bit 7. A delegate is returned only when exactly one readable field exists.
    /// Reserved width 4 followed by UnsignedInteger width 4 gives a reader at bit 4, while two
    /// readable fields give null and Format falls back to DptFactory.
    /// </summary>
    private static Func<byte[], CultureInfo, string> CreateDatapointTypeInfo(
        [NotNull] XElement formatElement, uint sizeInBit,
        [NotNull] Dictionary<string, XElement> fieldInfosById,
        [CanBeNull] Dictionary<string, string> translations)
    {
        var fields = new List<Tuple<Func<byte[], CultureInfo, uint, string>, uint>>(); // Store an offset to correctly compute bits
        uint startOffset = 0;
        if (sizeInBit <= 6)
            startOffset = 8 - sizeInBit;

        uint runningOffset = startOffset;
        foreach (XElement fieldElement in formatElement.Elements())
        {
            uint thisStartOffset = runningOffset;
            // Called for every child, even after a second readable field has made the result null,
            // so each Id still lands in fieldInfosById.
            Func<byte[], CultureInfo, uint, string> field = CreateDatapointTypeFieldInfo(fieldElement, ref runningOffset, fieldInfosById, translations);
            if (field != null)
                fields.Add(Tuple.Create(field, thisStartOffset));
        }

        if (fields.Count == 1)
        {
            return (d, c) => fields[0].Item1(d, c, fields[0].Item2);
        }

        return null;
    }

    /// <summary>
    /// Bit offsets count from the most significant bit of data[0]: offset 12 tests mask 0x08 of
    /// data[1]. An offset past the end of the array throws IndexOutOfRangeException.
    /// </summary>
    [Pure]
    private static bool ExtractBit(byte[] data, uint offset)
    {
        // e.g. for offset 9
        // 01234567 89
        //          10 &
        //          11
        //          01
        // & 10000000 // bitmask 7
        //          00 => result == 0
        // => result == 0
        return (data[offset / 8] << (int)(offset % 8) & 0x80) != 0;
    }

    /// <summary>
    /// Reads size bits big-endian starting at offset. Whole aligned bytes are combined directly, so
    /// offset 8, size 16 over 00 12 34 gives 0x1234; anything else is assembled bit by bit, most
    /// significant first.
    /// </summary>
    [Pure]
    private static uint ExtractUInt(byte[] data, uint offset, uint size)
    {
        uint result = 0;
        if (offset % 8 == 0 && size % 8 == 0)
        {
            for (int i = 0; i < size / 8; i++)
                result = (result << 8) | data[(offset / 8) + i];
        }
        else
        {
            for (uint i = 0; i < size; i++)
                result = (result << 1) | (uint)(ExtractBit(data, offset + i) ? 1 : 0);
        }

        return result;
    }

    /// <summary>
    /// Sign-extends the unsigned read from the field's top bit: size 8 reading 0xFE sets bits 8 to
    /// 31, giving -2.
    /// </summary>
    [Pure]
    private static int ExtractInt(byte[] data, uint offset, uint size)
    {
        uint v = ExtractUInt(data, offset, size);
        if ((v & 1 << (int)(size - 1)) != 0)
            v |= 0xffffffff << (int)size;

        return (int)v;
    }

    /// <summary>
    /// Builds the reader for one Format child and advances offset by the field's width; the
    /// returned delegate takes the data, the culture and the field's start bit. Unknown element
    /// names throw ArgumentOutOfRangeException while loading.
    /// </summary>
    private static Func<byte[], CultureInfo, uint, string> CreateDatapointTypeFieldInfo
        (XElement fieldElement, ref uint offset,
        [NotNull] Dictionary<string, XElement> fieldInfosById,
        Dictionary<string, string> translations)
    {
        Func<byte[], CultureInfo, uint, string> result = null;
        string id = (string)fieldElement.Attribute("Id");
        // The element is registered before RefType resolution, so later references can find it; a
        // repeated Id makes Add throw.
        if (id != null)
            fieldInfosById.Add(id, fieldElement);

        // A RefType is replaced by the referenced element, and id becomes RefId, so translations
        // are looked up under the referenced field's Id; an unknown RefId throws
        // KeyNotFoundException.
        if (fieldElement.Name.LocalName == "RefType")
        {
            id = (string)fieldElement.Attribute("RefId");
            fieldElement = fieldInfosById[id];
        }

        switch (fieldElement.Name.LocalName)
        {
            case "Bit":
                string setText = (string)fieldElement.Attribute("Set");
                string clearedText = (string)fieldElement.Attribute("Cleared");
                // Translation text is split on the pipe character. A part prefixed 0= or 1= sets
                // the cleared or set text; unprefixed, the first part is the cleared text and the
                // second the set text. Off|On gives Off and On, while 1=Open changes only the set
                // text.
                if (translations != null && id != null)
                {
                    if (translations.TryGetValue(id, out string text))
                    {
                        string[] parts = text.Split('|');
                        if (parts.Length >= 1)
                        {
                            if (parts[0].StartsWith("0="))
                                clearedText = parts[0][2..];
                            else if (parts[0].StartsWith("1="))
                                setText = parts[0][2..];
                            else
                                clearedText = parts[0];
                        }

                        if (parts.Length >= 2)
                        {
                            if (parts[1].StartsWith("0="))
                                clearedText = parts[1][2..];
                            else if (parts[1].StartsWith("1="))
                                setText = parts[1][2..];
                            else
                                setText = parts[1];
                        }
                    }
                }

                result = (d, c, o) => ExtractBit(d, o) ? setText : clearedText;
                offset += 1;
                break;

            case "UnsignedInteger":
                var u = new
                {
                    Width = (uint)fieldElement.Attribute("Width"),
                    Coefficient = (double?)fieldElement.Attribute("Coefficient"),
                    Unit = (string)fieldElement.Attribute("Unit")
                };
                result = (d, c, o) =>
                {
                    StringBuilder sb = new StringBuilder();
                    uint v = ExtractUInt(d, o, u.Width);
                    // A coefficient other than 1 scales the value as a double, formatted with the
                    // culture. Width 8 reading 25 with coefficient 0.5 gives 12.5, written 12,5 in
                    // German culture; the unit follows after a space.
                    if (u.Coefficient.HasValue && u.Coefficient.Value != 1d)
                        sb.AppendFormat(c, "{0}", v * u.Coefficient);
                    else
                        sb.AppendFormat(c, "{0}", v);
                    if (u.Unit != null)
                    {
                        sb.Append(" ");
                        sb.Append(u.Unit);
                    }

                    return sb.ToString();
                };
                offset += u.Width;
                break;

            case "SignedInteger":
                var s = new
                {
                    Width = (uint)fieldElement.Attribute("Width"),
                    Coefficient = (double?)fieldElement.Attribute("Coefficient"),
                    Unit = (string)fieldElement.Attribute("Unit")
                };
                result = (d, c, o) =>
                {
                    StringBuilder sb = new StringBuilder();
                    // Works the same as UnsignedInteger, but the field's top bit is read as a
                    // sign, so scaled results can be negative.
                    int v = ExtractInt(d, o, s.Width);
                    if (s.Coefficient.HasValue && s.Coefficient.Value != 1d)
                        sb.AppendFormat(c, "{0}", v * s.Coefficient);
                    else
                        sb.AppendFormat(c, "{0}", v);
                    if (s.Unit != null)
                    {
                        sb.Append(" ");
                        sb.Append(s.Unit);
                    }

                    return sb.ToString();
                };
                offset += s.Width;
                break;
            case "String":
                // Encoding.GetEncoding throws at load time when the Encoding name is missing or
                // unknown.
                var t = new
                {
                    Width = (uint)fieldElement.Attribute("Width"),
                    Encoding = Encoding.GetEncoding((string)fieldElement.Attribute("Encoding"))
                };
                result = (d, c, o) =>
                {
                    // Bytes are taken from index o while o + i stays below endPos, the smaller of
                    // Width and the count left after o. A zero byte ends the text early, and only
                    // the collected bytes are decoded.
                    var endPos = Math.Min((int)t.Width, (int)(d.Length - (long)o));
                    int i = 0;
                    for (; o + i < endPos; i++)
                        if (d[o + i] == 0)
                            break;

                    return t.Encoding.GetString(BufferExtractor.Extract(d, (int)o, i));
                };
                offset += t.Width;
                break;
            case "Float":
                var f = new
                {
                    Width = (uint)fieldElement.Attribute("Width"),
                    Coefficient = (double?)fieldElement.Attribute("Coefficient"),
                    Unit = (string)fieldElement.Attribute("Unit")
                };
                result = (d, c, o) =>
                {
                    StringBuilder sb = new StringBuilder();
                    // Width picks the decoder: 16 bits go through Dpt9 on two bytes starting at
                    // byte o / 8, and 32 bits through Dpt14 on four bytes. Any other width throws
                    // ArgumentOutOfRangeException when formatting, not when loading.
                    switch (f.Width)
                    {
                        case 16:
                            float v16 = Convert.ToSingle(new Dpt9().ToValue(new GroupValue(d.Skip((int)o / 8).Take(2).ToArray())));
                            // G4 keeps four significant digits, so 21.375 prints as 21.38; the
                            // 32-bit branch uses default formatting.
                            if (f.Coefficient.HasValue && f.Coefficient.Value != 1)
                                sb.AppendFormat(c, "{0:G4}", v16 * Convert.ToSingle(f.Coefficient.Value));
                            else
                                sb.AppendFormat(c, "{0:G4}", v16);
                            break;
                        case 32:
                            float v32 = Convert.ToSingle(new Dpt14().ToValue(new GroupValue(d.Skip((int)o / 8).Take(4).ToArray())));
                            if (f.Coefficient.HasValue && f.Coefficient.Value != 1)
                                sb.AppendFormat(c, "{0}", v32 * Convert.ToSingle(f.Coefficient.Value));
                            else
                                sb.AppendFormat(c, "{0}", v32);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    if (f.Unit != null)
                    {
                        sb.Append(" ");
                        sb.Append(f.Unit);
                    }

                    return sb.ToString();
                };
                offset += f.Width;
                break;

            case "Enumeration":
                // EnumValue children map a numeric Value to its Text; a repeated Value makes
                // ToDictionary throw.
                var e = new
                {
                    Width = (uint)fieldElement.Attribute("Width"),
                    Values = fieldElement
                        .Elements(fieldElement.Name.Namespace + "EnumValue")
                        .ToDictionary(a => (int)a.Attribute("Value"), a => (string)a.Attribute("Text"))
                };

                // Translation parts such as 0=Off|1=On replace texts only for values already
                // listed. Unknown numbers, non-numeric keys and parts without exactly one = are
                // ignored.
                if (translations != null && id != null && translations.TryGetValue(id, out string enumText))
                {
                    var ss = enumText.Split('|');
                    for (int i = 0; i < ss.Length; i++)
                    {
                        var kv = ss[i].Split('=');
                        if (kv.Length == 2 && int.TryParse(kv[0], out int key))
                        {
                            if (e.Values.ContainsKey(key))
                                e.Values[key] = kv[1];
                        }
                    }
                }

                result = (d, c, o) =>
                {
                    // Output pairs the number with its text, e.g. 1=On, or shows only the number
                    // when no text exists.
                    int i = (int)ExtractUInt(d, o, e.Width);
                    if (e.Values.TryGetValue(i, out string value))
                        return i + "=" + value;
                    else
                        return i.ToString();
                };
                offset += e.Width;
                break;

            // Reserved bits are skipped: the offset moves by Width, and the null result keeps the
            // field out of the readers list.
            case "Reserved":
                var width = (uint)fieldElement.Attribute("Width");
                result = null;
                offset += width;
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return result;

    }
    #endregion

}
