// Stand-in for BepInEx (not the real library): a main key plus optional held modifier keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => m).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(m => Input.GetKey(m));

        /// <summary>E.g. "J" or "LeftControl + J"; "None" when empty.</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));

        /// <summary>Parses the ToString form; unknown key names give Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split('+'))
            {
                KeyCode key;
                if (!Enum.TryParse(part.Trim(), true, out key)) return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
