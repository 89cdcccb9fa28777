/*
 * A named, coloured path type registered with a Thoughts instance. Every Create overload goes
 * through Create(thoughts, guid), which registers the type through PathTypeAdd before any name or
 * colour is set. Later property changes are therefore reported to Thoughts through PathTypeRename,
 * PathTypeChangeColor and PathTypeChangeColorText until the type is removed. Remove deletes this
 * type's steps from every arrangement, blanks the name and colours, unregisters the type and sets
 * _removed. Serialize writes the Guid, name, both colours and the picture id.
 */
using System;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public class PathType
    {
        private PathType(Thoughts thoughts, Guid guid)
        {
            _thoughts = thoughts;
            Guid = guid;
        }

        /// <summary>
        /// Registers the type before returning it. Name starts empty and both colours start at
        /// default(Color) until a caller sets them.
        /// </summary>
        internal static PathType Create(Thoughts thoughts, Guid guid)
        {
            PathType pathType = new(thoughts, guid);
            thoughts.PathTypeAdd(pathType);
            return pathType;
        }

        /// <summary>
        /// Each assignment below passes through its setter on an already registered type, so each
        /// one is reported to Thoughts. A colour that is not fully opaque throws here.
        /// </summary>
        internal static PathType Create(Thoughts thoughts, string name, Color color, Color colorText, Guid guid)
        {
            PathType pathType = Create(thoughts, guid);
            pathType.Name = name;
            pathType.Color = color;
            pathType.ColorText = colorText;
            return pathType;
        }

        public static PathType Create(Thoughts thoughts, string name, Color color, Color colorText)
        {
            return Create(thoughts, name, color, colorText, Guid.NewGuid());
        }

        /// <summary>
        /// PictureId is set only here; its setter rejects values that fail Thoughts.ValidFileName.
        /// </summary>
        public static PathType Create(Thoughts thoughts, SerializablePathType serializedPathType)
        {
            PathType pathType = Create(thoughts, serializedPathType.Guid);

            pathType.Name = serializedPathType.Name;
            pathType.Color = serializedPathType.Color.ToColor();
            pathType.ColorText = serializedPathType.ColorText.ToColor();
            pathType.PictureId = serializedPathType.PictureId;

            return pathType;
        }

        /// <summary>
        /// A second call does nothing, because _removed is set only after the first call completes.
        /// </summary>
        public void Remove()
        {
            if (_removed)
            {
                return;
            }

            foreach (Arrangement arrangement in _thoughts.Arrangements.Values)
            {
                // Walks backwards, so if PathStepRemove shrinks PathSteps, the indices not yet
                // visited still point at the same steps.
                for (int i = arrangement.PathSteps.Count - 1; i >= 0; i--)
                {
                    PathStep pathStep = arrangement.PathSteps[i];

                    if (pathStep.PathTypeGuid == Guid)
                    {
                        arrangement.PathStepRemove(pathStep);
                    }
                }
            }

            // Blanking goes through SetColor and SetColorText with allowZeroColor set to true.
            // This is the only shown route that accepts Transparent. These changes are still
            // reported, because _removed is still false here.
            Name = "";
            SetColor(Color.Transparent, true);
            SetColorText(Color.Transparent, true);

            _thoughts.PathTypeRemove(this);

            // Set last so that the blanking above still notifies Thoughts. Setters called after
            // this update the fields without notifying.
            _removed = true;
        }

        public readonly Guid Guid;

        private Color _color;
        private Color _colorText;
        private readonly Thoughts _thoughts;
        private bool _removed;
        private string _name = "";
        private string _pictureId = "";

        public object Data { get; set; }

        public Color Color
        {
            get
            {
                return _color;
            }
            set
            {
                SetColor(value, false);
            }
        }

        /// <summary>
        /// Holds the colour divided by 255 with alpha 1, then scaled by 0.6. For example, (255, 0,
        /// 0) becomes (0.6, 0, 0, 0.6), so alpha is scaled too.
        /// </summary>
        public Vector4 ColorAsVector { get; private set; }

        public Color ColorText
        {
            get
            {
                return _colorText;
            }
            set
            {
                SetColorText(value, false);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // An unchanged value returns early, so there is no length check and no rename
                // notice.
                if (_name == value)
                {
                    return;
                }

                // The limit counts UTF-8 bytes, not characters, so multi-byte characters use more
                // of it than ASCII does.
                if (System.Text.Encoding.UTF8.GetByteCount(value) > Thoughts.SizeLimitNames)
                {
                    throw new BadThoughtsException("Setting too long name.");
                }

                string before = _name;
                // The old name is kept in before so that Thoughts receives both the old and the
                // new name.
                _name = value;

                if (!_removed)
                {
                    _thoughts.PathTypeRename(this, before);
                }
            }
        }

        /// <summary>
        /// Does NOT trigger anything to be invalidated.
        /// Only used by Serialize/Create.
        /// </summary>
        private string PictureId
        {
            get
            {
                return _pictureId;
            }
            set
            {
                // Null or empty clears the picture. Any other value must match
                // Thoughts.ValidFileName.
                if (!string.IsNullOrEmpty(value) && !Thoughts.ValidFileName.IsMatch(value))
                {
                    throw new BadThoughtsException("Setting picture ID containing illegal characters.");
                }

                _pictureId = value;
            }
        }

        /// <summary>
        /// Alpha must be 255, except that Transparent passes when allowZeroColor is true. For
        /// example, (10, 20, 30, 128) always throws, and Transparent throws when allowZeroColor is
        /// false. An unchanged colour returns before any check.
        /// </summary>
        internal void SetColor(Color newColor, bool allowZeroColor)
        {
            if (_color == newColor)
            {
                return;
            }

            if (newColor.A != 255 && (!allowZeroColor || newColor != Color.Transparent))
            {
                throw new BadThoughtsException("Changing path colour to a non-opaque colour.");
            }

            // The previous colour is captured before it is overwritten, so PathTypeChangeColor
            // receives the old value.
            Color was = Color;
            _color = newColor;

            // Recomputed on every accepted change, so ColorAsVector always follows _color.
            ColorAsVector = new(_color.R / 255f, _color.G / 255f, _color.B / 255f, 1f);
            ColorAsVector *= 0.6f;

            if (!_removed)
            {
                _thoughts.PathTypeChangeColor(this, was);
            }
        }

        /// <summary>
        /// Applies the same opacity rule as SetColor to the text colour. This colour has no vector
        /// form.
        /// </summary>
        internal void SetColorText(Color newColor, bool allowZeroColor)
        {
            if (_colorText == newColor)
            {
                return;
            }

            if (newColor.A != 255 && (!allowZeroColor || newColor != Color.Transparent))
            {
                throw new BadThoughtsException("Changing path colour to a non-opaque colour.");
            }

            Color was = ColorText;
            _colorText = newColor;

            if (!_removed)
            {
                _thoughts.PathTypeChangeColorText(this, was);
            }
        }

        public SerializablePathType Serialize()
        {
            return new()
            {
                Guid = Guid,
                Name = Name,
                Color = new(Color),
                ColorText = new(ColorText),
                PictureId = PictureId
            };
        }
    }
}
