/*
 * Case-insensitive 32-bit identifier for names. The string is lower-cased with the invariant
 * culture, encoded as ASCII and hashed with Jenkins' one-at-a-time hash. Equality and hashing use
 * only the resulting id, and implicit conversions let strings and uints be used wherever a TypeID
 * is expected.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CarModelSystem {
    [Serializable]
    public struct TypeID : IEquatable<TypeID> {
        public readonly uint id;

        static readonly TextInfo s_textInfo = CultureInfo.InvariantCulture.TextInfo;
        /// <summary>
        /// Scratch buffers shared by every string constructor call; names longer than 256
        /// characters do not fit, and CopyTo throws.
        /// </summary>
        static readonly char[] s_charArray = new char[256];
        static readonly byte[] s_byteArray = new byte[256];

        public TypeID(String name) {
            var textLength = name.Length;
            name.CopyTo(0, s_charArray, 0, textLength);
            for (var i = 0; i < textLength; i++) {
                // So "Body" and "body" give the same id.
                s_charArray[i] = s_textInfo.ToLower(s_charArray[i]);
            }
            id = ComputeHash(s_charArray, textLength);
        }

        public TypeID(uint id) {
            this.id = id;
        }

        static uint ComputeHash(char[] charArray, int charLength) {
            // Encoding.ASCII replaces non-ASCII characters with '?', so names that differ only in
            // those characters hash alike.
            var byteLength = Encoding.ASCII.GetBytes(charArray, 0, charLength, s_byteArray, 0);
            return ComputeJenkHash(s_byteArray, byteLength);
        }

        static uint ComputeJenkHash(byte[] data, int dataLength) {
            uint hash = 0;
            for (uint i = 0; i < dataLength; i++) {
                hash += data[i];
                hash += (hash << 10);
                hash ^= (hash >> 6);
            }
            hash += (hash << 3);
            hash ^= (hash >> 11);
            hash += (hash << 15);
            return hash;
        }

        public static implicit operator TypeID(string name) {
            return new TypeID(name);
        }

        public static implicit operator TypeID(uint id) {
            return new TypeID(id);
        }

        public static implicit operator uint(TypeID type) {
            return type.id;
        }

        public static bool operator ==(TypeID lhs, TypeID rhs) {
            return lhs.id == rhs.id;
        }

        public static bool operator !=(TypeID lhs, TypeID rhs) {
            return (!(lhs == rhs));
        }

        public bool Equals(TypeID other) {
            return id == other.id;
        }

        public override bool Equals(object other) {
            if (!(other is TypeID)) {
                return false;
            }

            return Equals((TypeID)other);
        }

        /// <summary>
        /// The uint is reinterpreted, so ids above int.MaxValue give negative hash codes.
        /// </summary>
        public override int GetHashCode() {
            return (int)id;
        }
    }

}
