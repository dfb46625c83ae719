/*
 * Mirror message for one control point's owner and capture state, with each value packed into one
 * byte.
 */
using Mirror;

namespace Zendenia.Net.Messages;

/// <summary>Server→client: control point capture state.</summary>
public struct ControlPointMessage : NetworkMessage
{
    public byte CpId;
    public byte OwnerFactionId;
    public byte CaptureFactionId;
    /// <summary>
    /// As a byte, progress can only range from 0 to 255.
    /// </summary>
    public byte CaptureProgress;
    public byte CapturerCount;
}
