using System;

namespace Zendenia.Core
{
    /// <summary>
    /// Лёгкие диагностические сообщения. Сток задаётся извне;
    /// без стока сообщение уходит в консоль.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// A null sink sends that level's messages to the console. Each level is set on its own.
        /// </summary>
        public static Action<string> InfoSink;
        public static Action<string> WarnSink;

        public static void Info(string message)
        {
            if (InfoSink != null) InfoSink(message);
            else Console.WriteLine(message);
        }

        public static void Warn(string message)
        {
            if (WarnSink != null) WarnSink(message);
            else Console.WriteLine(message);
        }
    }
}
