/*
 * Defines the enumerations used to read additional-information blocks. AdditionalInfoType gives
 * the one-byte type code of a block, and the other enums name values packed into RF blocks.
 * RfMultiInfo reads RfBandAndMode from a whole byte, and FastCallChannel and SlowCallChannel from
 * one nibble each of a shared byte. RfMediumInfo reads RfSignalStrength from two-bit fields. A raw
 * value outside a list still casts without error and prints as its number.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

/// <summary>
/// The byte underlying type lets a type code taken from a buffer be cast directly. Codes 0x01 to
/// 0x0c run without gaps, and nothing between 0x0d and 0xfd has a member.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum AdditionalInfoType : byte
{
    PlMediumInfo = 0x01,
    RfMediumInfo = 0x02,
    BusmonStatusInfo = 0x03,
    RelativeTimestamp = 0x04,
    TimeDelayUntilSending = 0x05,
    ExtendedRelativeTimestamp = 0x06,
    BiBatInfo = 0x07,
    RfMultiInfo = 0x08,
    RfPrePostamble = 0x09,
    RfFastAckInfo = 0x0a,
    RfShortFastAckInfo = 0x0b,
    ExtRfMultiInfo = 0x0c,
    ManufacturerSpecificInfo = 0xfe,
}

/// <summary>
/// Names the band-and-mode byte behind RfMultiInfo's Transmission and Reception. Each Description
/// holds dotted display text that a member name can't contain, while ToString still returns the
/// underscore name, for example RF1M_F1 for 0x02.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming")]
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum RfBandAndMode : byte
{
    /// <summary>
    /// Zero carries no Description, so code that reads the attribute has to handle a member without
    /// one.
    /// </summary>
    Current = 0x00,
    [Description("RF1.R F1")]
    RF1R_F1 = 0x01,
    [Description("RF1.M F1")]
    RF1M_F1 = 0x02,
    [Description("RF1.M F2")]
    RF1M_F2 = 0x03,
    [Description("RF1.M F3")]
    RF1M_F3 = 0x04,
    [Description("RF1.M S1")]
    RF1M_S1 = 0x05,
    [Description("RF1.M S2")]
    RF1M_S2 = 0x06,
    [Description("RF1.M Fx")]
    RF1M_Fx = 0x07,
    [Description("RF1.M Sx")]
    RF1M_Sx = 0x08,
    [Description("RF1.M SxFx")]
    RF1M_SxFx = 0x09,
    [Description("RF2.R F1")]
    RF2R_F1 = 0x0a,
    [Description("RF2.M F1")]
    RF2M_F1 = 0x0b,
    [Description("RF2.M F2")]
    RF2M_F2 = 0x0c,
    [Description("RF2.M F3")]
    RF2M_F3 = 0x0d,
    [Description("RF2.M S1")]
    RF2M_S1 = 0x0e,
    [Description("RF2.M S2")]
    RF2M_S2 = 0x0f,
    [Description("RF2.M Fx")]
    RF2M_Fx = 0x10,
    [Description("RF2.M Sx")]
    RF2M_Sx = 0x11,
    [Description("RF2.M SxFx")]
    RF2M_SxFx = 0x12,
    [Description("RF5.M F1")]
    RF5M_F1 = 0x13,
    [Description("RF5.M F2")]
    RF5M_F2 = 0x14,
    [Description("RF5.M F3")]
    RF5M_F3 = 0x15,
    [Description("RF5.M S1")]
    RF5M_S1 = 0x16,
    [Description("RF5.M S2")]
    RF5M_S2 = 0x17,
    [Description("RF5.M Fx")]
    RF5M_Fx = 0x18,
    [Description("RF5.M Sx")]
    RF5M_Sx = 0x19,
    [Description("RF5.M SxFx")]
    RF5M_SxFx = 0x1a,
    [Description("RF1.M SLE1")]
    RF1M_SLE1 = 0x1b,
    [Description("RF1.M SLE2")]
    RF1M_SLE2 = 0x1c,
    [Description("RF1.M SLEx")]
    RF1M_SLEx = 0x1d,
}

/// <summary>
/// Each channel-specific value puts the channel number in the high nibble above its general mode in
/// the low nibble. For example, MultiSlowS2 is 0x22, which is channel 2 over MultiSlow 0x02.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum RfMode : int
{
    Ready = 0x00,
    MultiFast = 0x01,
    MultiSlow = 0x02,
    MultiFastF1 = 0x11,
    MultiFastF2 = 0x12,
    MultiFastF3 = 0x13,
    MultiSlowS1 = 0x21,
    MultiSlowS2 = 0x22,
}

/// <summary>
/// RfMultiInfo takes this from the high nibble of data byte 1, so values run from 0 to 15. Current
/// is 0x0f, the largest value a nibble can hold.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum FastCallChannel : byte
{
    F1 = 0x00,
    F2 = 0x01,
    F3 = 0x02,
    Current = 0x0f,
}

/// <summary>
/// Read from the low nibble of the same byte as FastCallChannel. Values 0x04 to 0x0e have no
/// member.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum SlowCallChannel : byte
{
    S1 = 0x00,
    S2 = 0x01,
    SLE1 = 0x02,
    SLE2 = 0x03,
    Current = 0x0f,
}

/// <summary>
/// The four members fill the two-bit range 0 to 3 that RfMediumInfo extracts, so every extracted
/// value maps to a name.
/// </summary>
[SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1602:Enumeration items should be documented", Justification = "Defined by the standard.")]
public enum RfSignalStrength : byte
{
    Void = 0x00,
    Weak = 0x01,
    Medium = 0x02,
    Strong = 0x03,
}
