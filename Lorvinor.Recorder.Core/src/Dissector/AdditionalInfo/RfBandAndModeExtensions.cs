/*
 * Converts between the combined RfBandAndMode values and a separate RfMode plus band number (1, 2
 * or 5). ToMode and ToBand throw ArgumentOutOfRangeException for any value they do not list, but
 * WithBand never throws and always falls back to a default. A round trip is not exact: WithBand
 * maps slow modes to the band-1 SLE values for every band, so ToBand of that result gives 1.
 * WithBand never produces the plain S1/S2/Sx values at all.
 */
using System;
using System.Reflection;

namespace Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

[Obfuscation(Feature = "renaming")]
public static class RfBandAndModeExtensions
{
    /// <summary>
    /// The band is dropped, so RF1, RF2 and RF5 variants of one mode give the same RfMode, and the
    /// SLE values fold into the same slow modes as the S values.
    /// </summary>
    public static RfMode ToMode(this RfBandAndMode bandAndMode)
    {
        return bandAndMode switch
        {
            RfBandAndMode.RF1R_F1 or RfBandAndMode.RF2R_F1 => RfMode.Ready,
            RfBandAndMode.RF1M_F1 or RfBandAndMode.RF2M_F1 or RfBandAndMode.RF5M_F1 => RfMode.MultiFastF1,
            RfBandAndMode.RF1M_F2 or RfBandAndMode.RF2M_F2 or RfBandAndMode.RF5M_F2 => RfMode.MultiFastF2,
            RfBandAndMode.RF1M_F3 or RfBandAndMode.RF2M_F3 or RfBandAndMode.RF5M_F3 => RfMode.MultiFastF3,
            RfBandAndMode.RF1M_Fx or RfBandAndMode.RF2M_Fx or RfBandAndMode.RF5M_Fx => RfMode.MultiFast,
            RfBandAndMode.RF1M_S1 or RfBandAndMode.RF2M_S1 or RfBandAndMode.RF5M_S1 or RfBandAndMode.RF1M_SLE1 => RfMode.MultiSlowS1,
            RfBandAndMode.RF1M_S2 or RfBandAndMode.RF2M_S2 or RfBandAndMode.RF5M_S2 or RfBandAndMode.RF1M_SLE2 => RfMode.MultiSlowS2,
            RfBandAndMode.RF1M_Sx or RfBandAndMode.RF2M_Sx or RfBandAndMode.RF5M_Sx or RfBandAndMode.RF1M_SLEx => RfMode.MultiSlow,
            _ => throw new ArgumentOutOfRangeException(nameof(bandAndMode), bandAndMode, null)
        };
    }

    /// <summary>
    /// For example, RF2M_S1 gives 2, and every SLE value counts as band 1.
    /// </summary>
    public static byte ToBand(this RfBandAndMode bandAndMode)
    {
        return bandAndMode switch
        {
            RfBandAndMode.RF1R_F1 or RfBandAndMode.RF1M_F1 or RfBandAndMode.RF1M_F2 or RfBandAndMode.RF1M_F3 or
                RfBandAndMode.RF1M_S1 or RfBandAndMode.RF1M_S2 or RfBandAndMode.RF1M_Fx or RfBandAndMode.RF1M_Sx or
                RfBandAndMode.RF1M_SLE1 or RfBandAndMode.RF1M_SLE2 or RfBandAndMode.RF1M_SLEx => 1,
            RfBandAndMode.RF2R_F1 or RfBandAndMode.RF2M_F1 or RfBandAndMode.RF2M_F2 or RfBandAndMode.RF2M_F3 or
                RfBandAndMode.RF2M_S1 or RfBandAndMode.RF2M_S2 or RfBandAndMode.RF2M_Fx or RfBandAndMode.RF2M_Sx => 2,
            RfBandAndMode.RF5M_F1 or RfBandAndMode.RF5M_F2 or RfBandAndMode.RF5M_F3 or RfBandAndMode.RF5M_S1 or
                RfBandAndMode.RF5M_S2 or RfBandAndMode.RF5M_Fx or RfBandAndMode.RF5M_Sx => 5,
            _ => throw new ArgumentOutOfRangeException(nameof(bandAndMode), bandAndMode, null)
        };
    }

    /// <summary>
    /// The band picks one of three mode tables, and the mode then picks the value within it.
    /// </summary>
    public static RfBandAndMode WithBand(this RfMode mode, byte band)
    {
        switch (band)
        {
            // Band 1 shares its branch with default, so any band other than 2 or 5 (such as 0 or
            // 3) gives band-1 values, and an unmatched mode gives RF1R_F1.
            case 1:
            default:
                return mode switch
                {
                    RfMode.Ready => RfBandAndMode.RF1R_F1,
                    RfMode.MultiFast => RfBandAndMode.RF1M_Fx,
                    RfMode.MultiSlow => RfBandAndMode.RF1M_SLEx,
                    RfMode.MultiFastF1 => RfBandAndMode.RF1M_F1,
                    RfMode.MultiFastF2 => RfBandAndMode.RF1M_F2,
                    RfMode.MultiFastF3 => RfBandAndMode.RF1M_F3,
                    RfMode.MultiSlowS1 => RfBandAndMode.RF1M_SLE1,
                    RfMode.MultiSlowS2 => RfBandAndMode.RF1M_SLE2,
                    _ => RfBandAndMode.RF1R_F1
                };
            // Band 2 maps Ready and the fast modes to RF2 values, but the slow modes still map to
            // RF1M_SLE values.
            case 2:
                return mode switch
                {
                    RfMode.Ready => RfBandAndMode.RF2R_F1,
                    RfMode.MultiFast => RfBandAndMode.RF2M_Fx,
                    RfMode.MultiSlow => RfBandAndMode.RF1M_SLEx,
                    RfMode.MultiFastF1 => RfBandAndMode.RF2M_F1,
                    RfMode.MultiFastF2 => RfBandAndMode.RF2M_F2,
                    RfMode.MultiFastF3 => RfBandAndMode.RF2M_F3,
                    RfMode.MultiSlowS1 => RfBandAndMode.RF1M_SLE1,
                    RfMode.MultiSlowS2 => RfBandAndMode.RF1M_SLE2,
                    _ => RfBandAndMode.RF2R_F1
                };
            // Band 5 has no arm for Ready or MultiFast, so both, like any other unmatched mode,
            // fall to RF5M_Fx.
            case 5:
                return mode switch
                {
                    RfMode.MultiSlow => RfBandAndMode.RF1M_SLEx,
                    RfMode.MultiFastF1 => RfBandAndMode.RF5M_F1,
                    RfMode.MultiFastF2 => RfBandAndMode.RF5M_F2,
                    RfMode.MultiFastF3 => RfBandAndMode.RF5M_F3,
                    RfMode.MultiSlowS1 => RfBandAndMode.RF1M_SLE1,
                    RfMode.MultiSlowS2 => RfBandAndMode.RF1M_SLE2,
                    _ => RfBandAndMode.RF5M_Fx
                };
        }
    }
}
