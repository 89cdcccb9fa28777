/*
 * Protobuf contract for a category set, a Guid, a name, a list of categories and the Guid of the
 * default category, together with two factories that build new sets. NewDefault makes seven
 * unnamed categories with black text and red important text, and the first one is the default. Its
 * Guids come from CategoryIdSpace.StampedDefault(localModifier, n), with 1 for the set and 2 to 8
 * for the categories, or are random when no modifier is given. NewEmpty makes one red category
 * with random Guids. The Guid property never returns Guid.Empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableCategorySet
    {
        public const int SizeLimitCategories = 1000;

        /// <summary>
        /// Creates a new serializable category set that's based on the default colour sets.
        /// </summary>
        /// <param name="localModifier">Seed for deterministic GUID generation; null gives random GUIDs.</param>
        /// <returns></returns>
        public static SerializableCategorySet NewDefault(string localModifier)
        {
            // The set itself takes slot 1. The categories take 2 to 8.
            SerializableCategorySet categorySet = new()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 1),
                Name = "Default Category Set",
            };

            // The first category takes slot 2, has a light grey fill and is recorded as
            // DefaultCategory, so the default always refers to an entry in the list.
            SerializableCategory category = new()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 2),
                Name = "",
                Color = new(new Color(218, 218, 218)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };

            categorySet.Categories.Add(category);
            categorySet.DefaultCategory = category.Guid;

            // The categories from here on differ only in fill colour and number. The number is the
            // only StampedDefault argument that changes between calls.
            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 3),
                Name = "",
                Color = new(new Color(235, 142, 142)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);

            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 4),
                Name = "",
                Color = new(new Color(164, 235, 142)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 5),
                Name = "",
                Color = new(new Color(142, 186, 235)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);

            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 6),
                Name = "",
                Color = new(new Color(218, 235, 142)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 7),
                Name = "",
                Color = new(new Color(235, 197, 142)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = (localModifier is null) ? Guid.NewGuid() : CategoryIdSpace.StampedDefault(localModifier, 8),
                Name = "",
                Color = new(new Color(207, 142, 235)),
                ColorText = new(Color.Black),
                ColorImportantText = new(Color.Red)
            };
            categorySet.Categories.Add(category);

            return categorySet;
        }

        /// <summary>
        /// Always uses random Guids. The one category is red with white text and blue important
        /// text, and it becomes the default.
        /// </summary>
        public static SerializableCategorySet NewEmpty()
        {
            SerializableCategorySet categorySet = new()
            {
                Guid = Guid.NewGuid(),
                Name = "New Category Set"
            };

            SerializableCategory category = new()
            {
                Guid = Guid.NewGuid(),
                Name = "New Category",
                Color = new SerializableColor(new Color(255, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };

            categorySet.Categories.Add(category);
            categorySet.DefaultCategory = category.Guid;

            return categorySet;
        }

        private Guid _guid;

        [ProtoMember(1)]
        public Guid Guid
        {
            get
            {
                // An empty Guid is replaced by a random one on the first read, so a fresh or
                // zeroed set gets its identity lazily. Serializing reads this getter, so it never
                // writes Guid.Empty.
                if (_guid == Guid.Empty)
                {
                    _guid = Guid.NewGuid();
                }

                return _guid;
            }
            set
            {
                _guid = value;
            }
        }

        [ProtoMember(2)]
        public string Name = "";

        [ProtoMember(5)]
        public Guid DefaultCategory;

        [ProtoMember(3)]
        public List<SerializableCategory> Categories = [];
    }

    /// <summary>
    /// A protobuf-ready list of sets. The copy constructor copies references, so both lists share
    /// the same set objects.
    /// </summary>
    [ProtoContract]
    public class SerializableCategorySetList : List<SerializableCategorySet>
    {
        public SerializableCategorySetList() : base()
        {
        }

        public SerializableCategorySetList(SerializableCategorySetList existing) : base(existing)
        {
        }
    }
}
