// Stand-in for the mod loader's key-combination setting type (not the real loader code): a main key plus held modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// True in the frame the main key goes down while every modifier is held.
        /// </summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            return Modifiers.All(Input.GetKey);
        }

        /// <summary>
        /// "LeftControl + K"; an empty shortcut is "".
        /// </summary>
        public string Serialize()
        {
            if (MainKey == KeyCode.None) return string.Empty;
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
        }

        /// <summary>
        /// Reads the form Serialize writes, the main key last. Text that does not parse gives Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in str.Split('+'))
            {
                KeyCode key;
                if (!Enum.TryParse(part.Trim(), true, out key)) return Empty;
                keys.Add(key);
            }

            KeyCode main = keys[keys.Count - 1];
            keys.RemoveAt(keys.Count - 1);
            return new KeyboardShortcut(main, keys.ToArray());
        }

        public override string ToString()
        {
            return Serialize();
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ (int)key << 8);
        }
    }
}
