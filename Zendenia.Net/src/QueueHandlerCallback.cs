using Mirror;
using Zendenia.Core.Model;
using Zendenia.Net.Auth;

namespace Zendenia.Net;

/// <summary>
/// NetServices.QueueHandler's shape. The response is passed by ref, so a queue that takes the
/// connection fills the very response the authenticator sends (code 202 and the position).
/// </summary>
public delegate bool QueueHandlerCallback(NetworkConnectionToClient conn, AuthResult result, ref AuthResponseMessage response);
