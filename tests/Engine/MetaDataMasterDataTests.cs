using System.Globalization;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Engine.MetaData;

namespace Lorvinor.Recorder.Tests.Engine;

// Both read knx_master.xml beside the test program (Engine/Data/knx_master.xml, copied to the output directory).
public class MetaDataMasterDataTests
{
    [Theory]
    [InlineData("81", 1, 1, "On")]
    [InlineData("80", 1, 1, "Off")]
    [InlineData("80FF", 5, 1, "100 %")]
    [InlineData("800C33", 9, 1, "21.5 °C")]
    [InlineData("80C5", 17, 1, "5")] // scene number after two reserved bits, which are set here
    [InlineData("82", 23, 1, "2=off/on")] // enumeration value with its top bit set
    [InlineData("8041AC0000", 14, 68, "21.5")] // not in the master data: the DPT 14 decoder
    [InlineData("801234", 7, 1, "1234")] // not known at all: hex
    public async Task GroupValueFormatterFormatsByDatapointType(string rawAsdu, int type, int subType, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var formatter = await GroupValueFormatter.GetAsync();

        Assert.Equal(expected, formatter.Format(Convert.FromHexString(rawAsdu), new DatapointTypeId(type, subType)));
    }

    [Theory]
    [InlineData(null, 1, "0000", "PID_OBJECT_TYPE", "0")]
    [InlineData(0, 11, "00FA12345678", "PID_SERIAL_NUMBER", "00FA12345678h")]
    [InlineData(0, 56, "00FE", "PID_MAX_APDULENGTH", "254")]
    [InlineData(null, 2, "00", "PID_OBJECT_NAME", null)] // no PDT in the master data: no formatted value
    public async Task PropertyInformationNamesAndFormatsProperties(int? objectType, ushort propertyId, string value, string name, string? expected)
    {
        var info = await PropertyInformation.GetAsync();

        Assert.Equal("OT_DEVICE", info.GetInterfaceObjectName(0));
        Assert.Equal(name, info.GetPropertyName((ushort?)objectType, propertyId));
        Assert.Equal(expected, info.FormatPropertyValue((ushort?)objectType, propertyId, Convert.FromHexString(value)));
    }
}
