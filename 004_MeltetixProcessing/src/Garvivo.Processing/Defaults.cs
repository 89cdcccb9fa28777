/*
 * Builds the program's built-in starter data: a library of named category sets, where each
 * category carries a fill colour, a text colour and an important-text colour, and a list of colour
 * schemes for the rendered scene. The two static methods share no state and need no particular
 * call order. Each call allocates new lists from the literals written here, so the caller owns
 * what comes back and may change it without affecting later calls. Every set and category gets a
 * fresh Guid from Guid.NewGuid on each call. Two calls to CategorySetLibrary therefore give equal
 * names and colours but entirely different identifiers.
 */
using Garvivo.Concepts;
using Microsoft.Xna.Framework;
using System;

namespace Garvivo.Processing
{
    /// <summary>
    /// Holds only factory methods and no fields, so nothing is cached. Each result is rebuilt from
    /// the literals below. Editing a literal changes only data produced after the edit, not lists
    /// that an earlier call already returned.
    /// </summary>
    internal static class Defaults
    {
        /// <summary>
        /// Returns seventeen category sets. Each set is filled the same way: create a category with
        /// an object initializer, add it to the set's Categories, and once the set is complete, add
        /// it to the list. Positions in the returned list follow the order of the
        /// categorySetList.Add calls, not the numbers in the section headings, which go from 13 to
        /// 15. Nothing is caught here, so an exception from any constructor or from the picture-id
        /// lookup propagates and no list is returned.
        /// </summary>
        public static SerializableCategorySetList CategorySetLibrary()
        {
            // Starts empty and is appended to once per set. Set order is therefore fixed by where
            // each categorySetList.Add call sits in this method.
            SerializableCategorySetList categorySetList = new();

            // Set 1: Colours
            SerializableCategorySet categorySet1 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Colours"
            };
            // One variable is reused for every category in the method. Each assignment points it
            // at a brand-new object, so categories already added keep their own values.
            // Reassigning the variable never alters an entry that is already inside a set.
            SerializableCategory category;
            // The fill uses the int overload of the XNA Color constructor, so (218, 218, 218)
            // gives equal red, green and blue of 218 with full alpha. The same grey fill appears
            // again for the Default category of the Problem Solving set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "White",
                Color = new SerializableColor(new Color(218, 218, 218)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            // Categories.Add is called with no null check, so a newly constructed
            // SerializableCategorySet must already hold a usable Categories collection. Categories
            // are stored in the order they are added.
            categorySet1.Categories.Add(category);
            // DefaultCategory stores a Guid, not the category object. It has to be read here,
            // while the variable still refers to White. If this line moved below the next
            // assignment, it would capture Red's Guid instead.
            categorySet1.DefaultCategory = category.Guid;
            // new Color(255, 0, 0) has the same components as Color.Red, which other categories
            // use. The two spellings are interchangeable, so mixing them changes nothing in the
            // stored colour.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Red",
                Color = new SerializableColor(new Color(255, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            // Red has no special role. Only the White category added first is marked as this set's
            // default.
            categorySet1.Categories.Add(category);
            // Green uses a mid green of (0, 174, 0), not Color.Green. Its text is white and its
            // important text blue, like Red before it.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Green",
                Color = new SerializableColor(new Color(0, 174, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet1.Categories.Add(category);
            // Blue takes Color.Red for important text, because Color.Blue would match the fill's
            // hue. Every earlier category in this set uses blue for that role.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Blue",
                Color = new SerializableColor(new Color(45, 107, 255)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            // Each colour is wrapped in a SerializableColor at construction, so the category never
            // holds an XNA Color directly.
            categorySet1.Categories.Add(category);
            // Yellow and Orange pair their fills with black text, unlike the white text used on
            // the Red, Green and Blue fills. Important text stays blue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Yellow",
                Color = new SerializableColor(new Color(251, 232, 0)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet1.Categories.Add(category);
            // Orange uses (253, 108, 2), a hand-picked value rather than the XNA Color.Orange
            // constant that Purple below uses for its important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Orange",
                Color = new SerializableColor(new Color(253, 108, 2)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet1.Categories.Add(category);
            // Purple is the only category here whose important text is Color.Orange. The fill (67,
            // 29, 90) is dark, with white for normal text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Purple",
                Color = new SerializableColor(new Color(67, 29, 90)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Orange)
            };
            // After this add, the set holds seven categories. The last one, Black, follows.
            categorySet1.Categories.Add(category);
            // Black fills with Color.Black, white text and Color.OrangeRed for important text. It
            // closes the Colours set at eight categories in total.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Black",
                Color = new SerializableColor(Color.Black),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.OrangeRed)
            };
            // This completes the Colours set: White, Red, Green, Blue, Yellow, Orange, Purple and
            // Black, in that order, with White as the default.
            categorySet1.Categories.Add(category);
            // The Colours set goes into the list first, so it sits at index 0 of the returned
            // library.
            categorySetList.Add(categorySet1);



            // Set 2: Problem Solving
            SerializableCategorySet categorySet2 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Problem Solving"
            };
            // The Problem Solving set starts here and also sets its Guid and Name in its
            // initializer. The first category's fill is (75, 0, 130), with magenta (255, 0, 255)
            // written out as components for important text rather than as a named constant.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Key Insight",
                Color = new SerializableColor(new Color(75, 0, 130)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(new Color(255, 0, 255))
            };
            // Key Insight is the first of ten categories in this set. The set's default is
            // assigned at the very end, to the last one.
            categorySet2.Categories.Add(category);
            // Problem uses a brown-orange fill of (205, 133, 63) with white text. Its important
            // text is Color.Red rather than the blue used by most of its neighbours.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Problem",
                Color = new SerializableColor(new Color(205, 133, 63)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet2.Categories.Add(category);
            // Crux Question is the first category in the library with a PictureId. The argument to
            // MetadataManager.GetPictureIdFromCloudPictureId is an opaque identifier passed
            // through unchanged. The call runs every time this method builds the library, and
            // anything it throws propagates out of CategorySetLibrary.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Crux Question",
                Color = new SerializableColor(Color.Red),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue),
                PictureId = MetadataManager.GetPictureIdFromCloudPictureId("y7Pgef5XFGyMK0Wjd8AYD2/0OQdl1DNlSBOVstfxSKODu")
            };
            // Only three categories in the whole method assign PictureId: Crux Question, Question
            // and Money. Every other category keeps whatever value SerializableCategory gives
            // PictureId on construction.
            categorySet2.Categories.Add(category);
            // Question fills with Color.Gray, the XNA named grey with all three components at 128.
            // It also has a picture identifier converted through MetadataManager.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Question",
                Color = new SerializableColor(Color.Gray),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue),
                PictureId = MetadataManager.GetPictureIdFromCloudPictureId("6QbQWy1MPHh-Yq8JiFHDYj/mDlR-EbliluXgVSM9MvN_p")
            };
            categorySet2.Categories.Add(category);
            // Money uses (255, 215, 0) with black text and is the third and last category given a
            // PictureId. Each of the three lookups uses a different identifier string.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Money",
                Color = new SerializableColor(new Color(255, 215, 0)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue),
                PictureId = MetadataManager.GetPictureIdFromCloudPictureId("BuB3qNI7QtiWz9fBNjsMqb/Qa9XwQAs0VlslqrsPdN6eW")
            };
            categorySet2.Categories.Add(category);
            // Decision, Option and Choice have no picture. Decision uses the light green (173,
            // 255, 47) with black text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Decision",
                Color = new SerializableColor(new Color(173, 255, 47)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet2.Categories.Add(category);
            // Option uses (255, 165, 0) with black text and blue important text, following the
            // pattern for light fills in this set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Option",
                Color = new SerializableColor(new Color(255, 165, 0)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet2.Categories.Add(category);
            // Choice fills with Color.Blue, so blue cannot serve as its important-text colour. It
            // uses (127, 255, 212) instead, with white normal text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Choice",
                Color = new SerializableColor(Color.Blue),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(new Color(127, 255, 212))
            };
            categorySet2.Categories.Add(category);
            // Critical Task has the same Color.Red fill as Crux Question, so fill colour alone
            // does not tell the two apart. Their text colours differ: white and black here, black
            // and blue there. Their Guid and Name differ too.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Critical Task",
                Color = new SerializableColor(Color.Red),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Black)
            };
            categorySet2.Categories.Add(category);
            // The last category in this set, named Default, repeats the grey (218, 218, 218) fill,
            // black text and blue important text of the White category in the Colours set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Default",
                Color = new SerializableColor(new Color(218, 218, 218)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            // After this add, Default is the tenth and final category of Problem Solving.
            categorySet2.Categories.Add(category);
            // Unlike the Colours set, this set marks its last category as the default. The
            // assignment works because the variable still refers to Default. If it moved above the
            // Default initializer, it would capture Critical Task's Guid.
            categorySet2.DefaultCategory = category.Guid;
            // Problem Solving becomes the second set, at index 1.
            categorySetList.Add(categorySet2);


            // Set 3: Brain Storming
            SerializableCategorySet categorySet3 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Brain Storming"
            };
            // The Brain Storming set begins with Initial, plain Color.White with black text and
            // red important text. Nineteen categories follow in this set, the largest count in the
            // library alongside Emotional Intelligence.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Initial",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            // Initial is added first, and the next line marks it as the set's default while the
            // variable still points to it.
            categorySet3.Categories.Add(category);
            // This is the third and last DefaultCategory assignment in the method. Every set added
            // after this one leaves DefaultCategory at the value its constructor gives it.
            categorySet3.DefaultCategory = category.Guid;
            // Catalysts (255, 192, 192) and Peripheral (192, 255, 192) are pale fills that keep
            // 255 in one channel and 192 in the other two, so both use black text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Catalysts",
                Color = new SerializableColor(new Color(255, 192, 192)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Peripheral swaps which channel is at 255 compared with Catalysts. It keeps black
            // text and red important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Peripheral",
                Color = new SerializableColor(new Color(192, 255, 192)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Tangential fills with (0, 0, 128), a dark navy that takes white text. Red is kept
            // for important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Tangential",
                Color = new SerializableColor(new Color(0, 0, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Opposing uses (255, 160, 122) with black text, and switches important text to
            // Color.Blue after four red entries.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Opposing",
                Color = new SerializableColor(new Color(255, 160, 122)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // Lateral uses the olive (128, 128, 0) with white text and blue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Lateral",
                Color = new SerializableColor(new Color(128, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // Action uses (255, 0, 0), the same fill as Red in the Colours set. Here the text is
            // black rather than white, so the two categories render differently despite sharing a
            // fill.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Action",
                Color = new SerializableColor(new Color(255, 0, 0)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // Activating uses (192, 64, 0), the same fill as Narrative in Creative Writing and
            // Market Testing in New Product Development.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Activating",
                Color = new SerializableColor(new Color(192, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // Tipping Points uses the dark green (0, 64, 0), which Random repeats later in this
            // set, so two categories here share an identical fill, text colour and important-text
            // colour.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Tipping Points",
                Color = new SerializableColor(new Color(0, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Questions uses (128, 0, 128), the same fill as Plot in the Creative Writing set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Questions",
                Color = new SerializableColor(new Color(128, 0, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // Rejected is the only category in this set with Color.LightBlue for important text,
            // on a very dark (0, 0, 64) fill.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Rejected",
                Color = new SerializableColor(new Color(0, 0, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet3.Categories.Add(category);
            // Clarification's (128, 128, 128) has the same components as Color.Gray, the fill used
            // by Question in Problem Solving. It is simply written out as numbers here.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Clarification",
                Color = new SerializableColor(new Color(128, 128, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Creative uses (255, 128, 0) with white text. From here to the end of the set, most
            // fills use only the component values 0, 64, 128, 192 and 255.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Creative",
                Color = new SerializableColor(new Color(255, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Inventive fills with teal (0, 128, 128), which Problem in Creative Writing and
            // Weakness in S.W.O.T repeat.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Inventive",
                Color = new SerializableColor(new Color(0, 128, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet3.Categories.Add(category);
            // People uses (192, 192, 0), which the Yellow Hat category in Six-hats and Beta
            // Testing in New Product Development also use.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "People",
                Color = new SerializableColor(new Color(192, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Random has exactly the same three colours as Tipping Points above. Only Name and
            // Guid distinguish the two.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Random",
                Color = new SerializableColor(new Color(0, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Subjective (64, 64, 0) and Objective (64, 0, 0) are adjacent dark fills that differ
            // only in the green channel.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Subjective",
                Color = new SerializableColor(new Color(64, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Objective's (64, 0, 0) reappears as Persuasion in Creative Writing and Strength in
            // S.W.O.T.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Objective",
                Color = new SerializableColor(new Color(64, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Assess uses (128, 64, 0) and is the nineteenth and last category of Brain Storming.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Assess",
                Color = new SerializableColor(new Color(128, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet3.Categories.Add(category);
            // Brain Storming becomes the third set, at index 2.
            categorySetList.Add(categorySet3);




            // Set 4: By People
            SerializableCategorySet categorySet4 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "By People"
            };
            // The By People set starts with three person entries and no default assignment. Their
            // fills (88, 57, 79), (71, 79, 108) and (255, 79, 108) are reused in the same order by
            // the Four quadrants set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Person 1",
                Color = new SerializableColor(new Color(88, 57, 79)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            // Each person category is a separate object with its own Guid. Renaming one later does
            // not affect the matching-colour category in Four quadrants.
            categorySet4.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Person 2",
                Color = new SerializableColor(new Color(71, 79, 108)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet4.Categories.Add(category);
            // Person 3 has a much brighter fill than the first two: its red channel is 255, while
            // its green and blue match Person 2's.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Person 3",
                Color = new SerializableColor(new Color(255, 79, 108)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet4.Categories.Add(category);
            // Unassigned is added last rather than first. Like every set after Brain Storming,
            // this set does not name it as DefaultCategory, so its position alone gives it no
            // special meaning in this code.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Unassigned",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet4.Categories.Add(category);
            // By People becomes the fourth set, holding four categories.
            categorySetList.Add(categorySet4);


            // Set 5: Four quadrants
            SerializableCategorySet categorySet5 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Four quadrants"
            };
            // Four quadrants opens with Undecided, which uses the same white, black and red
            // colours as Unassigned in By People.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Undecided",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet5.Categories.Add(category);
            // Names are free text and are stored as written, parentheses and abbreviations
            // included. The fill copies Person 1's (88, 57, 79), but the important text here is
            // LightBlue where Person 1 uses Blue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Interior Singular (I/Me) eg.Psychology",
                Color = new SerializableColor(new Color(88, 57, 79)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet5.Categories.Add(category);
            // Exterior Singular reuses Person 2's fill (71, 79, 108) and keeps blue important
            // text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Exterior Singular (It/Him/Her) eg.Physics",
                Color = new SerializableColor(new Color(71, 79, 108)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet5.Categories.Add(category);
            // Interior Collective reuses Person 3's fill (255, 79, 108).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Interior Collective (We/Us) eg.Sociology",
                Color = new SerializableColor(new Color(255, 79, 108)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet5.Categories.Add(category);
            // The fourth quadrant fills with Color.Blue, so Color.Turquoise is used for its
            // important text instead of blue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Exterior Collective (Its/They) eg.Ecology",
                Color = new SerializableColor(Color.Blue),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Turquoise)
            };
            categorySet5.Categories.Add(category);
            // Four quadrants becomes the fifth set, with five categories.
            categorySetList.Add(categorySet5);



            // Set 6 : Deal With Worrying
            SerializableCategorySet categorySet6 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Deal With Worrying"
            };
            // Deal With Worrying holds five categories and sets no default. Productive Worry uses
            // (73, 83, 164) with white text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Productive Worry",
                Color = new SerializableColor(new Color(73, 83, 164)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet6.Categories.Add(category);
            // Unproductive Worry's (168, 71, 139) is the same fill as Embarassment (Social) in the
            // Emotional Intelligence set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Unproductive Worry",
                Color = new SerializableColor(new Color(168, 71, 139)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet6.Categories.Add(category);
            // Product is the only light fill in this set, (173, 216, 230), so it takes black text
            // and red important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Product",
                Color = new SerializableColor(new Color(173, 216, 230)),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Red)
            };
            categorySet6.Categories.Add(category);
            // Next Action To Take uses the green (75, 160, 115) with white text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Next Action To Take",
                Color = new SerializableColor(new Color(75, 160, 115)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet6.Categories.Add(category);
            // Here Not Set comes last and has a green fill of (116, 140, 82). In the later sets
            // that include a Not Set entry, it comes first with a white fill and black text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(new Color(116, 140, 82)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet6.Categories.Add(category);
            // Deal With Worrying becomes the sixth set.
            categorySetList.Add(categorySet6);


            // Set 7 : Creative Writing
            SerializableCategorySet categorySet7 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Creative Writing"
            };
            // Creative Writing has seventeen categories and starts with General, plain white with
            // black text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "General",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Persuasion opens a run of dark fills built only from the component values 0 and 64,
            // each with white text and usually LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Persuasion",
                Color = new SerializableColor(new Color(64, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // Explanation uses (128, 64, 64) and blue important text, unlike the LightBlue on the
            // darker fills around it.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Explanation",
                Color = new SerializableColor(new Color(128, 64, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Hypothesis's (64, 64, 0) matches Subjective in Brain Storming and Commercialization
            // in New Product Development.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Hypothesis",
                Color = new SerializableColor(new Color(64, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Description's (0, 64, 0) matches Tipping Points and Random in Brain Storming and
            // Unimportant in Level of Importance.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Description",
                Color = new SerializableColor(new Color(0, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Evaluation",
                Color = new SerializableColor(new Color(0, 64, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // Discussion uses Color.Black, the same components as new Color(0, 0, 0) in the
            // Outcome Preference and Six-hats sets.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Discussion",
                Color = new SerializableColor(Color.Black),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // Comparison's (0, 0, 64) is shared with Rejected in Brain Storming and Important in
            // Level of Importance.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Comparison",
                Color = new SerializableColor(new Color(0, 0, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // Characters' (64, 0, 64) is shared with New Product Pricing in New Product
            // Development.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Characters",
                Color = new SerializableColor(new Color(64, 0, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // Plot (128, 0, 128) and Setting (0, 0, 128) continue the pattern of fills built from
            // 0 and 128 components, with white text and LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Plot",
                Color = new SerializableColor(new Color(128, 0, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Setting",
                Color = new SerializableColor(new Color(0, 0, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet7.Categories.Add(category);
            // A second category named Problem exists in Problem Solving, with its own Guid and
            // different colours. Name alone does not identify a category across the library; the
            // Guid does.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Problem",
                Color = new SerializableColor(new Color(0, 128, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // From Denouement to the end of the set, important text is Color.Blue rather than
            // LightBlue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Denouement",
                Color = new SerializableColor(new Color(0, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Conclusion's olive (128, 128, 0) is the same fill as Lateral in Brain Storming.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Conclusion",
                Color = new SerializableColor(new Color(128, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Narrative's (192, 64, 0) is the third appearance of this fill, after Activating and
            // before Market Testing.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Narrative",
                Color = new SerializableColor(new Color(192, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Poetic",
                Color = new SerializableColor(new Color(128, 128, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Rhythm uses (0, 192, 0), the same fill as Urgent in Level of Urgency and Business
            // Analysis in New Product Development.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Rhythm",
                Color = new SerializableColor(new Color(0, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet7.Categories.Add(category);
            // Creative Writing becomes the seventh set.
            categorySetList.Add(categorySet7);


            // Set 8 : Decision Making
            SerializableCategorySet categorySet8 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Decision Making"
            };
            // Decision Making follows the common layout: a white Not Set first, then five
            // categories with muted mid-dark fills and white text. No default is assigned.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet8.Categories.Add(category);
            // Possible Choice's (148, 71, 125) is the same fill as Main Question in the
            // Investigation set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Possible Choice",
                Color = new SerializableColor(new Color(148, 71, 125)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet8.Categories.Add(category);
            // Reason For Choosing It and Decision To Be Made use LightBlue important text, while
            // Possible Choice and Problem From Choosing It use Blue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Reason For Choosing It",
                Color = new SerializableColor(new Color(72, 81, 144)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet8.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Problem From Choosing It",
                Color = new SerializableColor(new Color(132, 136, 75)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet8.Categories.Add(category);
            // Decision To Be Made's (77, 124, 115) matches Shame (Social) in Emotional
            // Intelligence.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Decision To Be Made",
                Color = new SerializableColor(new Color(77, 124, 115)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet8.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Detail Related To Choice",
                Color = new SerializableColor(new Color(82, 57, 88)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet8.Categories.Add(category);
            // Decision Making becomes the eighth set, with six categories.
            categorySetList.Add(categorySet8);


            // Set 9 : Emotional Intelligence
            SerializableCategorySet categorySet9 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Emotional Intelligence"
            };
            // Emotional Intelligence holds nineteen categories: Not Set, six primary emotions,
            // seven background states and five social emotions. The grouping exists only in the
            // parenthesised suffix of each Name. No separate field records it.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet9.Categories.Add(category);
            // The six primary fills form a ramp in which green rises by 20 at each step: 56, 76,
            // 96, 116, 136, 156. Red climbs more slowly, from 46 to 98. For example, the fourth
            // entry is (82, 116, 64) and the sixth is (98, 156, 67).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Happiness (Primary)",
                Color = new SerializableColor(new Color(46, 56, 40)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // The category name is stored exactly as written in the literal. The fill (59, 76, 50)
            // is the second step of the green ramp.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Suprise (Primary)",
                Color = new SerializableColor(new Color(59, 76, 50)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Fear (Primary)",
                Color = new SerializableColor(new Color(71, 96, 58)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Sadness (Primary)",
                Color = new SerializableColor(new Color(82, 116, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // Disgust at (91, 136, 67) is the fifth step of the ramp. Anger, the next category,
            // ends it at green 156.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Disgust (Primary)",
                Color = new SerializableColor(new Color(91, 136, 67)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Anger (Primary)",
                Color = new SerializableColor(new Color(98, 156, 67)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // The background states begin a second ramp, this time on the red channel: 52, 72, 92,
            // 112 for Wellbeing, Malaise, Calm and Tense, each 20 higher than the last.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Wellbeing (Background)",
                Color = new SerializableColor(new Color(52, 42, 39)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Malaise (Background)",
                Color = new SerializableColor(new Color(72, 55, 49)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Calm (Background)",
                Color = new SerializableColor(new Color(92, 66, 58)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Tense (Background)",
                Color = new SerializableColor(new Color(112, 75, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // Dread breaks the background ramp with a near-black (20, 19, 18). Pleasure then
            // resumes with (152, 89, 69).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Dread (Background)",
                Color = new SerializableColor(new Color(20, 19, 18)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Pleasure (Background)",
                Color = new SerializableColor(new Color(152, 89, 69)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // Pain is the only background state with a purple fill, (134, 71, 148), and Blue
            // rather than LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Pain (Background)",
                Color = new SerializableColor(new Color(134, 71, 148)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet9.Categories.Add(category);
            // The first social emotion reuses (168, 71, 139), the fill of Unproductive Worry in
            // the Deal With Worrying set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Embarassment (Social)",
                Color = new SerializableColor(new Color(168, 71, 139)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Guilt (Social)",
                Color = new SerializableColor(new Color(57, 73, 84)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Jealousy (Social)",
                Color = new SerializableColor(new Color(62, 84, 80)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet9.Categories.Add(category);
            // Shame repeats (77, 124, 115) from Decision To Be Made, and uses Blue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Shame (Social)",
                Color = new SerializableColor(new Color(77, 124, 115)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet9.Categories.Add(category);
            // Pride's (151, 156, 77) is the same fill as Answer in the Investigation set. It is
            // the nineteenth and final category of this set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Pride (Social)",
                Color = new SerializableColor(new Color(151, 156, 77)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet9.Categories.Add(category);
            // Emotional Intelligence becomes the ninth set.
            categorySetList.Add(categorySet9);


            // Set 10 : Investigation
            SerializableCategorySet categorySet10 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Investigation"
            };
            // Investigation is small: Not Set, Question, Main Question and Answer, with no default
            // assigned.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet10.Categories.Add(category);
            // This Question is a separate category from the one in Problem Solving. It has its own
            // Guid, a green fill of (74, 140, 105) and no PictureId.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Question",
                Color = new SerializableColor(new Color(74, 140, 105)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet10.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Main Question",
                Color = new SerializableColor(new Color(148, 71, 125)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet10.Categories.Add(category);
            // Answer reuses the (151, 156, 77) fill of Pride (Social).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Answer",
                Color = new SerializableColor(new Color(151, 156, 77)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet10.Categories.Add(category);
            // Investigation becomes the tenth set.
            categorySetList.Add(categorySet10);


            // Set 11: Level of Importance
            SerializableCategorySet categorySet11 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Level of Importance"
            };
            // Level of Importance has only two categories and, unlike most later sets, no Not Set
            // entry, so nothing in it uses the plain white fill.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Unimportant",
                Color = new SerializableColor(new Color(0, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet11.Categories.Add(category);
            // Important (0, 0, 64) and Unimportant (0, 64, 0) are both very dark fills with white
            // text and LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Important",
                Color = new SerializableColor(new Color(0, 0, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet11.Categories.Add(category);
            // Level of Importance becomes the eleventh set.
            categorySetList.Add(categorySet11);



            // Set 12: Level of Urgency
            SerializableCategorySet categorySet12 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Level of Urgency"
            };
            // Level of Urgency also has just two categories and no Not Set entry. Not Urgent uses
            // the dark red (128, 0, 0).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Urgent",
                Color = new SerializableColor(new Color(128, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet12.Categories.Add(category);
            // Urgent uses (0, 192, 0) with Blue important text, where Not Urgent uses LightBlue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Urgent",
                Color = new SerializableColor(new Color(0, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet12.Categories.Add(category);
            // Level of Urgency becomes the twelfth set.
            categorySetList.Add(categorySet12);


            // Set 13 : Probability categories
            SerializableCategorySet categorySet13 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Probability"
            };
            // The Probability set holds Not Set followed by ten levels from Zero to 100%, added in
            // ascending order. List order is the only ordering this code gives them.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            // Zero Probability and 5% use orange tones, (200, 100, 0) and (255, 170, 100). They
            // are not part of the red ramp that starts at 25%.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Zero Probability",
                Color = new SerializableColor(new Color(200, 100, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "5% Probability",
                Color = new SerializableColor(new Color(255, 170, 100)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            // 10% and 15% are muted browns, (155, 94, 94) and (115, 69, 69), each with white text
            // and blue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "10% Probability",
                Color = new SerializableColor(new Color(155, 94, 94)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "15% Probability",
                Color = new SerializableColor(new Color(115, 69, 69)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            // From 25% up, green and blue stay at 0 and only red rises: 55, 95, 135, 175, 200,
            // 255. For example, 75% gives (175, 0, 0) and 100% gives full red.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "25% Probability",
                Color = new SerializableColor(new Color(55, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet13.Categories.Add(category);
            // The 25% to 75% steps use LightBlue for important text. At 90% and 100%, where the
            // red is brightest, it switches to Blue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "50% Probability",
                Color = new SerializableColor(new Color(95, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet13.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "60% Probability",
                Color = new SerializableColor(new Color(135, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet13.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "75% Probability",
                Color = new SerializableColor(new Color(175, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet13.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "90% Probability",
                Color = new SerializableColor(new Color(200, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            // 100% Probability's (255, 0, 0) equals Color.Red. This is the eleventh and last
            // category in the set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "100% Probability",
                Color = new SerializableColor(new Color(255, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet13.Categories.Add(category);
            // Probability becomes the thirteenth set.
            categorySetList.Add(categorySet13);


            // Set 15: Outcome Preference
            SerializableCategorySet categorySet15 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Outcome Preference"
            };
            // Despite the heading number, Outcome Preference is the fourteenth set added, because
            // no set is built under the number 14. It holds Not Set and four preference levels.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet15.Categories.Add(category);
            // Least Preferred's new Color(0, 0, 0) is identical to Color.Black. It is the first
            // step of a ramp on the green channel.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Least Preferred",
                Color = new SerializableColor(new Color(0, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet15.Categories.Add(category);
            // The preference ramp raises green by 40 per step: 0, 40, 80, 120, with red and blue
            // at 0. For example, More Preferred is (0, 80, 0).
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Less Preferred",
                Color = new SerializableColor(new Color(0, 40, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet15.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "More Preferred",
                Color = new SerializableColor(new Color(0, 80, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet15.Categories.Add(category);
            // Most Preferred (0, 120, 0) ends the ramp. All four levels use white text and
            // LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Most Preferred",
                Color = new SerializableColor(new Color(0, 120, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet15.Categories.Add(category);
            // Outcome Preference becomes the fourteenth set, at index 13.
            categorySetList.Add(categorySet15);



            // Set 16: New Product Development
            SerializableCategorySet categorySet16 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "New Product Development"
            };
            // New Product Development starts with Unassigned, then nine stages in the order they
            // are added. No default is set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Unassigned",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet16.Categories.Add(category);
            // Idea Generation and Idea Screening use (192, 0, 192) and (0, 0, 192), both with
            // LightBlue important text.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Idea Generation",
                Color = new SerializableColor(new Color(192, 0, 192)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Idea Screening",
                Color = new SerializableColor(new Color(0, 0, 192)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            // The ampersand in this name is stored as a literal character, since a Name is plain
            // text here.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Concept Development & Testing",
                Color = new SerializableColor(new Color(0, 192, 192)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet16.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Business Analysis",
                Color = new SerializableColor(new Color(0, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet16.Categories.Add(category);
            // Beta Testing shares (192, 192, 0) with People in Brain Storming and the Yellow Hat
            // in Six-hats.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Beta Testing",
                Color = new SerializableColor(new Color(192, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet16.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Market Testing",
                Color = new SerializableColor(new Color(192, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            // Technical Implementation uses (192, 0, 0), the same fill as Threat in S.W.O.T.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Technical Implementation",
                Color = new SerializableColor(new Color(192, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Commercialization",
                Color = new SerializableColor(new Color(64, 64, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            // New Product Pricing's (64, 0, 64) matches Characters in Creative Writing. It is the
            // tenth and last category of this set.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "New Product Pricing",
                Color = new SerializableColor(new Color(64, 0, 64)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet16.Categories.Add(category);
            // New Product Development becomes the fifteenth set.
            categorySetList.Add(categorySet16);




            // Set 17: S.W.O.T
            SerializableCategorySet categorySet17 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "S.W.O.T"
            };
            // The S.W.O.T set holds Not Set and four quadrant categories, each with white text on
            // a dark or mid fill.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet17.Categories.Add(category);
            // Strength's (64, 0, 0) matches Objective in Brain Storming and Persuasion in Creative
            // Writing.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Strength",
                Color = new SerializableColor(new Color(64, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet17.Categories.Add(category);
            // Weakness uses teal (0, 128, 128) with Blue important text, while the other three
            // quadrants use LightBlue.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Weakness",
                Color = new SerializableColor(new Color(0, 128, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet17.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Opportunity",
                Color = new SerializableColor(new Color(0, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet17.Categories.Add(category);
            // Threat's (192, 0, 0) is shared with Technical Implementation.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Threat",
                Color = new SerializableColor(new Color(192, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.LightBlue)
            };
            categorySet17.Categories.Add(category);
            // S.W.O.T becomes the sixteenth set.
            categorySetList.Add(categorySet17);



            // Set 18: Six hats
            SerializableCategorySet categorySet18 = new()
            {
                Guid = Guid.NewGuid(),
                Name = "Six-hats"
            };
            // The set's Name is the hyphenated "Six-hats", which differs from the heading text. It
            // holds Not Set plus six categories, one per hat, added in a fixed order.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Not Set",
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            // The White Hat fill (192, 192, 192) is stored with Color.White text and Color.Blue
            // important text. All six hat entries share the same text and important-text colours.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "White Hat: Facts, Info, Questions",
                Color = new SerializableColor(new Color(192, 192, 192)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Red Hat: Feelings, Emotions",
                Color = new SerializableColor(new Color(255, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            // The Black Hat fill is new Color(0, 0, 0), identical to Color.Black.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Black Hat: Critical Judgement",
                Color = new SerializableColor(new Color(0, 0, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            // The Yellow Hat (192, 192, 0) and Green Hat (0, 128, 0) repeat fills used in Brain
            // Storming, Creative Writing and S.W.O.T.
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Yellow Hat: Positive",
                Color = new SerializableColor(new Color(192, 192, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Green Hat: New Ideas",
                Color = new SerializableColor(new Color(0, 128, 0)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            category = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Name = "Blue Hat: The Big Picture",
                Color = new SerializableColor(new Color(0, 0, 128)),
                ColorText = new SerializableColor(Color.White),
                ColorImportantText = new SerializableColor(Color.Blue)
            };
            categorySet18.Categories.Add(category);
            // Six-hats is the seventeenth and last set, at index 16.
            categorySetList.Add(categorySet18);


            // Returns the completed library of seventeen sets. Each call builds a new one, with
            // new Guids throughout.
            return categorySetList;
        }

        /// <summary>
        /// Returns seven colour schemes, each assigning colours for the backdrop, two sphere
        /// colours, the group boundary circle and several text roles. Unlike the categories,
        /// schemes get no Guid here. Only the first scheme sets IsDefault to true, so exactly one
        /// entry in the returned list is marked default.
        /// </summary>
        public static SerializableColorSchemeList Themes()
        {
            // Created empty and filled in scheme order, so the default scheme sits at index 0.
            SerializableColorSchemeList list = new SerializableColorSchemeList();

            // The only scheme with IsDefault true. It and the next scheme assign all eleven
            // properties set anywhere in this method, including ImportantText and an empty
            // SurfaceTexture string.
            SerializableColorScheme scheme1 = new()
            {
                Backdrop = new SerializableColor(new Color(0, 119, 255)),
                Sphere1 = new SerializableColor(new Color(255, 255, 255)),
                Sphere2 = new SerializableColor(new Color(223, 223, 223)),
                GroupBoundaryCircle = new SerializableColor(new Color(128, 255, 255)),
                NearText = new SerializableColor(new Color(0, 0, 128)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                ImportantText = new SerializableColor(new Color(0, 0, 128)),
                SurfaceTexture = "",
                Name = "Grey on Blue",
                IsDefault = true
            };
            // Added first, making index 0 the default in the returned list.
            list.Add(scheme1);

            // The initializer lists Name and SurfaceTexture before ImportantText, a different
            // order from the first scheme. Each assignment targets a different property, so the
            // order does not change the resulting object.
            SerializableColorScheme scheme2 = new()
            {
                Backdrop = new SerializableColor(new Color(72, 0, 36)),
                Sphere1 = new SerializableColor(new Color(146, 109, 177)),
                Sphere2 = new SerializableColor(new Color(158, 147, 225)),
                GroupBoundaryCircle = new SerializableColor(new Color(128, 255, 255)),
                NearText = new SerializableColor(new Color(0, 0, 128)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                SurfaceTexture = "",
                Name = "Purple",
                ImportantText = new SerializableColor(new Color(0, 0, 128)),
                IsDefault = false
            };
            // Purple is the second and last scheme to assign ImportantText and an empty
            // SurfaceTexture explicitly.
            list.Add(scheme2);

            // Blue and the two schemes after it assign neither ImportantText nor SurfaceTexture,
            // so those keep whatever SerializableColorScheme gives them on construction. NearText
            // and FarText are both white here.
            SerializableColorScheme scheme3 = new()
            {
                Name = "Blue",
                Backdrop = new SerializableColor(new Color(142, 235, 229)),
                Sphere1 = new SerializableColor(new Color(15, 0, 135)),
                Sphere2 = new SerializableColor(new Color(0, 82, 175)),
                GroupBoundaryCircle = new SerializableColor(new Color(0, 215, 202)),
                NearText = new SerializableColor(new Color(255, 255, 255)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                IsDefault = false
            };
            // The GroupBoundaryCircle here switches from (128, 255, 255), used by the first two
            // schemes, to (0, 215, 202), which every later scheme keeps.
            list.Add(scheme3);

            // Bright uses black NearText on a light (235, 197, 142) backdrop. FarText stays white,
            // as it does in all seven schemes.
            SerializableColorScheme scheme4 = new()
            {
                Name = "Bright",
                Backdrop = new SerializableColor(new Color(235, 197, 142)),
                Sphere1 = new SerializableColor(new Color(210, 255, 0)),
                Sphere2 = new SerializableColor(new Color(59, 255, 0)),
                GroupBoundaryCircle = new SerializableColor(new Color(0, 215, 202)),
                NearText = new SerializableColor(new Color(0, 0, 0)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                IsDefault = false
            };
            // Across all seven schemes, DefaultMeltetixText is black (0, 0, 0). Only the other
            // fields vary from scheme to scheme.
            list.Add(scheme4);

            // Red pairs a pure red Sphere1 with a light grey (225, 225, 225) Sphere2 on a lilac
            // (207, 142, 235) backdrop.
            SerializableColorScheme scheme5 = new()
            {
                Name = "Red",
                Backdrop = new SerializableColor(new Color(207, 142, 235)),
                Sphere1 = new SerializableColor(new Color(255, 0, 0)),
                Sphere2 = new SerializableColor(new Color(225, 225, 225)),
                GroupBoundaryCircle = new SerializableColor(new Color(0, 215, 202)),
                NearText = new SerializableColor(new Color(0, 0, 128)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                IsDefault = false
            };
            list.Add(scheme5);

            // Earth is the first scheme with a non-empty SurfaceTexture. The value is a plain file
            // name stored as a string, and this method does not check that the file exists.
            SerializableColorScheme scheme6 = new()
            {
                Name = "Earth",
                Backdrop = new SerializableColor(new Color(142, 186, 235)),
                Sphere1 = new SerializableColor(new Color(20, 0, 175)),
                Sphere2 = new SerializableColor(new Color(0, 44, 95)),
                GroupBoundaryCircle = new SerializableColor(new Color(0, 215, 202)),
                NearText = new SerializableColor(new Color(255, 255, 255)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                SurfaceTexture = "Planets - Earth.jpg",
                IsDefault = false
            };
            // Earth is added sixth. Both Sphere colours are dark blues, with white NearText and
            // FarText.
            list.Add(scheme6);

            // Sun sets a black backdrop and names its own texture file. Its sphere colours, (210,
            // 255, 0) and (255, 150, 0), are yellow-orange.
            SerializableColorScheme scheme7 = new()
            {
                Name = "Sun",
                Backdrop = new SerializableColor(new Color(0, 0, 0)),
                Sphere1 = new SerializableColor(new Color(210, 255, 0)),
                Sphere2 = new SerializableColor(new Color(255, 150, 0)),
                GroupBoundaryCircle = new SerializableColor(new Color(0, 215, 202)),
                NearText = new SerializableColor(new Color(0, 0, 128)),
                FarText = new SerializableColor(new Color(255, 255, 255)),
                DefaultMeltetixText = new SerializableColor(new Color(0, 0, 0)),
                SurfaceTexture = "Planets - Sun.jpg",
                IsDefault = false
            };
            // Sun is the seventh and last scheme.
            list.Add(scheme7);

            // Returns a new list on each call. Changing a scheme in the result, such as clearing
            // IsDefault, does not affect the list a later call builds.
            return list;
        }
    }
}
