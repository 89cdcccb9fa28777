/*
 * Protobuf contract that mirrors a ColorScheme: a name, a surface texture name, eight colours and
 * a default flag. The ColorScheme constructor converts each colour through SerializableColor.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableColorScheme : IEquatable<SerializableColorScheme>
    {
        /// <summary>
        /// Leaves both strings empty, IsDefault false and every colour at zero bytes.
        /// </summary>
        public SerializableColorScheme()
        {
        }

        public SerializableColorScheme(ColorScheme scheme)
        {
            Name = scheme.Name;
            SurfaceTexture = scheme.SurfaceTexture;

            Backdrop = new SerializableColor(scheme.Backdrop);
            Sphere1 = new SerializableColor(scheme.Sphere1);
            Sphere2 = new SerializableColor(scheme.Sphere2);
            GroupBoundaryCircle = new SerializableColor(scheme.GroupBoundaryCircle);
            NearText = new SerializableColor(scheme.NearText);
            FarText = new SerializableColor(scheme.FarText);
            DefaultMeltetixText = new SerializableColor(scheme.DefaultMeltetixText);
            ImportantText = new SerializableColor(scheme.ImportantText);
            IsDefault = scheme.IsDefault;
        }

        [ProtoMember(3)]
        public SerializableColor Backdrop;

        [ProtoMember(9)]
        public SerializableColor DefaultMeltetixText;

        [ProtoMember(8)]
        public SerializableColor FarText;

        [ProtoMember(6)]
        public SerializableColor GroupBoundaryCircle;

        [ProtoMember(10)]
        public SerializableColor ImportantText;

        [ProtoMember(11)]
        public bool IsDefault;

        [ProtoMember(7)]
        public SerializableColor NearText;

        [ProtoMember(1)]
        public string Name = "";

        [ProtoMember(4)]
        public SerializableColor Sphere1;

        [ProtoMember(5)]
        public SerializableColor Sphere2;

        [ProtoMember(2)]
        public string SurfaceTexture = "";

        // For IEquatable<SerializableColorScheme>.
        public bool Equals(SerializableColorScheme other)
        {
            // Compares the eight colours and SurfaceTexture. Name and IsDefault are left out, so
            // two schemes that differ only in name or default flag are equal.
            return
                Backdrop == other.Backdrop &&
                DefaultMeltetixText == other.DefaultMeltetixText &&
                FarText == other.FarText &&
                GroupBoundaryCircle == other.GroupBoundaryCircle &&
                ImportantText == other.ImportantText &&
                NearText == other.NearText &&
                Sphere1 == other.Sphere1 &&
                Sphere2 == other.Sphere2 &&
                SurfaceTexture == other.SurfaceTexture;
        }
    }

    /// <summary>
    /// A protobuf-ready list of schemes. The copy constructor shares the scheme objects with the
    /// source list.
    /// </summary>
    [ProtoContract]
    public class SerializableColorSchemeList : List<SerializableColorScheme>
    {
        public SerializableColorSchemeList() : base()
        {
        }

        public SerializableColorSchemeList(SerializableColorSchemeList existing) : base(existing)
        {
        }
    }
}
