namespace Zendenia.Server.Ai
{
    /// <summary>Purpose of an AI request.</summary>
    public enum AiRequestKind : byte
    {
        /// <summary>
        /// Byte-backed with explicit values, so reordering members keeps the encoded numbers.
        /// </summary>
        Chat = 0,
        Quest = 1,
    }
}
