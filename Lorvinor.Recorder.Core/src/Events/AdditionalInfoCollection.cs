/*
 * Wraps a sequence of additional-info records and adds typed shortcuts that each return the first
 * record of one kind. Enumeration passes straight through to the wrapped sequence. Each shortcut
 * property re-scans that sequence on every read. A shortcut yields null when no record of its kind
 * exists.
 */
using System.Collections;
using Lorvinor.Recorder.Core.Dissector.AdditionalInfo;

namespace Lorvinor.Recorder.Core.Events;
#pragma warning disable CA1024
public class AdditionalInfoCollection(IEnumerable<AdditionalInfo> additionalInfos) : IEnumerable<AdditionalInfo>
{
    /// <summary>
    /// Stored as given and not copied, so a lazily evaluated query is re-run every time this
    /// collection or any shortcut below enumerates it.
    /// </summary>
    private readonly IEnumerable<AdditionalInfo> _additionalInfos = additionalInfos;

    public IEnumerator<AdditionalInfo> GetEnumerator()
    {
        return _additionalInfos.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)_additionalInfos).GetEnumerator();
    }

    /// <summary>
    /// OfType also matches subtypes, and when several records qualify only the first in sequence
    /// order is returned.
    /// </summary>
    public BusmonitorStatusInfo? BusmonitorStatusInfo => this.OfType<BusmonitorStatusInfo>().FirstOrDefault();

    public ExtendedRelativeTimestampInfo? ExtendedRelativeTimestampInfo =>
        this.OfType<ExtendedRelativeTimestampInfo>().FirstOrDefault();

    public RelativeTimestampInfo? RelativeTimestampInfo => this.OfType<RelativeTimestampInfo>().FirstOrDefault();

    public RfFastAckInfo? RfFastAckInfo => this.OfType<RfFastAckInfo>().FirstOrDefault();

    public RfMediumInfo? RfMediumInfo => this.OfType<RfMediumInfo>().FirstOrDefault();

    public RfMultiInfo? RfMultiInfo => this.OfType<RfMultiInfo>().FirstOrDefault();

    public ExtRfMultiInfo? ExtRfMultiInfo => this.OfType<ExtRfMultiInfo>().FirstOrDefault();

    public RfPrePostAmbleInfo? RfPrePostAmbleInfo => this.OfType<RfPrePostAmbleInfo>().FirstOrDefault();

    public RfShortFastAckInfo? RfShortFastAckInfo => this.OfType<RfShortFastAckInfo>().FirstOrDefault();
}
