using Mirror;

namespace Zendenia.Net.Auth;

/// <summary>
/// Client → server. Carries either a stored-token proof (<see cref="Token"/> non-empty)
/// or a new name + password for per-character login/registration.
/// </summary>
public struct AuthRequestMessage : NetworkMessage
{
    /// <summary>
    /// Mirror writes fields in declaration order, so both builds must agree on field order and
    /// types.
    /// </summary>
    public int PlayerId;     // stable guid assigned by server; 0 on first contact
    /// <summary>
    /// Thirty-two hex characters encode 128 bits.
    /// </summary>
    public string Token;     // 32-char hex capability token; empty on new login/register
    public string Name;      // new: character name; returning: ignored
    public string Password;
}
