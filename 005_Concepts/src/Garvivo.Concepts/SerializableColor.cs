/*
 * An RGBA byte struct built from an XNA Color. It compares by all four channels, and ToColor
 * converts it back.
 */
using System;
using Microsoft.Xna.Framework;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public struct SerializableColor(Color color) : IEquatable<SerializableColor>
    {
        /// <summary>
        /// Tags run 1 to 4 in R, G, B, A order regardless of declaration order.
        /// </summary>
        [ProtoMember(4)]
        public byte Alpha = color.A;
        [ProtoMember(3)]
        public byte Blue = color.B;
        [ProtoMember(2)]
        public byte Green = color.G;
        [ProtoMember(1)]
        public byte Red = color.R;

        public bool Equals(SerializableColor other)
        {
            return this == other;
        }

        public static bool operator ==(SerializableColor a, SerializableColor b)
        {
            return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha;
        }

        public static bool operator !=(SerializableColor a, SerializableColor b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj is not SerializableColor)
            {
                return false;
            }

            return this == (SerializableColor)obj;
        }

        public override int GetHashCode()
        {
            // XOR ignores channel order, so (1,2,0,0) and (2,1,0,0) share a hash. Equality still
            // tells them apart.
            return Red.GetHashCode() ^ Green.GetHashCode() ^ Blue.GetHashCode() ^ Alpha.GetHashCode();
        }

        public Color ToColor()
        {
            return new(Red, Green, Blue, Alpha);
        }
    }
}
