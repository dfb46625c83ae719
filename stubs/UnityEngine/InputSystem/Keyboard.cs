// Stand-in for the Input System keyboard (UnityEngine.InputSystem.Keyboard), written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The one keyboard. Tests press keys through the controls (`Keyboard.current.tabKey.Tap()`,
    /// Press/Release) and type text with the stand-in method Type, whose characters reach
    /// onTextInput at the start of the next frame, before any Update. EngineLoop.Reset releases
    /// every key and drops untyped text.
    /// </summary>
    public sealed class Keyboard
    {
        private readonly List<KeyControl> keys = new List<KeyControl>();
        private readonly Queue<char> typed = new Queue<char>();

        private Keyboard()
        {
            anyKey = new AnyKeyControl(keys);
            EngineLoop.EarlyUpdate += DeliverText;
            EngineLoop.Resetting += Clear;
        }

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>One character per typed character, in order.</summary>
        public event Action<char> onTextInput;

        public AnyKeyControl anyKey { get; }

        public KeyControl aKey => Key(0);
        public KeyControl cKey => Key(1);
        public KeyControl dKey => Key(2);
        public KeyControl eKey => Key(3);
        public KeyControl fKey => Key(4);
        public KeyControl hKey => Key(5);
        public KeyControl iKey => Key(6);
        public KeyControl jKey => Key(7);
        public KeyControl nKey => Key(8);
        public KeyControl rKey => Key(9);
        public KeyControl sKey => Key(10);
        public KeyControl vKey => Key(11);
        public KeyControl wKey => Key(12);
        public KeyControl yKey => Key(13);
        public KeyControl digit1Key => Key(14);
        public KeyControl digit2Key => Key(15);
        public KeyControl digit3Key => Key(16);
        public KeyControl digit4Key => Key(17);
        public KeyControl digit5Key => Key(18);
        public KeyControl spaceKey => Key(19);
        public KeyControl enterKey => Key(20);
        public KeyControl numpadEnterKey => Key(21);
        public KeyControl tabKey => Key(22);
        public KeyControl escapeKey => Key(23);
        public KeyControl backspaceKey => Key(24);
        public KeyControl leftShiftKey => Key(25);
        public KeyControl rightShiftKey => Key(26);
        public KeyControl leftCtrlKey => Key(27);
        public KeyControl rightCtrlKey => Key(28);

        /// <summary>Stand-in: the text arrives through onTextInput at the start of the next frame.</summary>
        public void Type(string text)
        {
            foreach (char character in text)
            {
                typed.Enqueue(character);
            }
        }

        private KeyControl Key(int index)
        {
            while (keys.Count <= index)
            {
                keys.Add(new KeyControl());
            }
            return keys[index];
        }

        private void DeliverText()
        {
            while (typed.Count > 0)
            {
                char character = typed.Dequeue();
                onTextInput?.Invoke(character);
            }
        }

        private void Clear()
        {
            typed.Clear();
            foreach (KeyControl key in keys)
            {
                key.Clear();
            }
        }
    }
}
