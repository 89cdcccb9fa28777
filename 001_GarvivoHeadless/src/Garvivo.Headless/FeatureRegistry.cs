/*
 * Keeps one fixed, ordered list of feature records and derives from it the lookups and text that
 * other code reads. Find and ForAction each build a dictionary from All on their first real call
 * and cache it in a static field. Find's map is keyed by Id, ignoring case. ForAction's map is
 * keyed by each action name listed in a record's Actions text. NeedsOf turns a record's Needs text
 * into a sequence of ids, and CostText turns a Cost value into a phrase a user reads. ToPrompt
 * walks All in list order, starts a heading whenever Area changes and writes one line per record,
 * in full or compact form, optionally adding help text fetched through a function the caller
 * passes in.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvivo.Headless
{
    // The one inventory of what Garvivo can do. The in-app AI is shown it,
    // in full, in its own instructions.
    //
    // Every feature is a plain data record, in learning order and grouped by
    // area. Its fields:
    //
    //   Id        the record's key
    //   Name      what the feature is called
    //   Area      the group it is listed under
    //   Tier      1 fundamental .. 4 advanced (TierNames)
    //   Needs     ids of the features to learn first, comma separated
    //   Purpose   what the user is after
    //   How       how it is done
    //   Touch     how it is done on a touch screen, where that differs
    //   Modes     the working modes it is available in
    //   UiTarget  what the AI can point at
    //   Lesson    the lesson that walks the feature
    //   Paid      what it costs
    //   Setting   the User Settings switch that hides it
    //   HelpKey   the app's help entry for it
    //   AiOps     what the AI can do for the user itself
    //   Platforms where it is available, when not everywhere
    //   Offer     when the AI may offer it unasked
    //   Actions   the user actions that make this feature the one to offer
    public static class FeatureRegistry
    {
        /// <summary>The whole inventory, in learning order, grouped by area.</summary>
        public static readonly IReadOnlyList<Feature> All = new List<Feature>
        {
            // Building a map
            new Feature
            {
                // The order of this list changes behaviour, not just layout. ToPrompt prints
                // records in this order and starts a new area heading each time Area differs from
                // the record before, so all records of one area must sit together or that heading
                // appears twice. ForAction keeps the first record that names an action, so moving
                // a record earlier can change which feature an action maps to. Each Id is what
                // Find looks up, what ForAction returns and what other records write in their
                // Needs text. NeedsOf hands those names back as written, without checking them
                // against Find.
                Id = "meltetix-add",
                Name = "Add a Meltetix",
                Area = "Thorts and groups",
                Tier = 1,
                Purpose = "Get a thought out of your head and onto the sphere, one thought per Meltetix.",
                How = "Click the \"Meltetix\" button in the Add buttons at the top, or hold the space bar to drop Thorts where the pointer is. While typing in a Meltetix, press Tab to finish it and start the next one.",
                Touch = "Tap the \"Meltetix\" button. There is no space bar or Tab; use the \"Next\" button beside the Meltetix you are editing.",
                Modes = "Think (Do mode has its own: the + at the right of the selected column's name)",
                UiTarget = "help:Add Meltetix",
                Lesson = "intro",
                HelpKey = "Add Meltetix",
                AiOps = "add_meltetix",
                Actions = "AnalyticsAction.InsertMeltetix",
            },
            new Feature
            {
                Id = "meltetix-edit",
                Name = "Edit a Meltetix's text",
                Area = "Thorts and groups",
                Tier = 1,
                Needs = "meltetix-add",
                Purpose = "Change what a Meltetix says.",
                How = "Click a Meltetix to select it, then click it again (or double-click, or press Enter or F2) to lift it for editing. Type, then press Enter or click away to put it down. A group's name is edited the same way: click the group's boundary circle to select it, click again to type.",
                Touch = "Tap to select, tap again to lift it. The on-screen keyboard opens.",
                Modes = "Think, Do (cards)",
                Lesson = "edit-meltetix",
                HelpKey = "Meltetix",
                AiOps = "set_meltetix_text (only thorts the AI wrote, unless asked)",
                Actions = "InputMode.EditingText",
            },
            new Feature
            {
                Id = "meltetix-next",
                Name = "Next and Previous Meltetix while editing",
                Area = "Thorts and groups",
                Tier = 1,
                Needs = "meltetix-add",
                Purpose = "Keep writing, Meltetix after Meltetix, without reaching for the mouse.",
                How = "While a Meltetix is lifted: Tab moves to the next Meltetix (making a new one at the end of a group), Shift+Tab to the previous. The \"Next\" and \"Previous\" buttons beside the lifted Meltetix do the same.",
                Modes = "Think, Do",
                UiTarget = "next-meltetix",
                Lesson = "intro",
            },
            new Feature
            {
                Id = "meltetix-highlight",
                Name = "Highlight a key word",
                Area = "Thorts and groups",
                Tier = 2,
                Needs = "meltetix-edit",
                Purpose = "Make the word that matters stand out in a Meltetix.",
                How = "Type # in front of the word, for example \"break it into #smaller parts\". The # is hidden and the word is drawn highlighted.",
                Modes = "Think, Do",
                AiOps = "add_meltetix / set_meltetix_text with # in the text",
            },
            new Feature
            {
                Id = "meltetix-link",
                Name = "Link a web page or file to a Meltetix",
                Area = "Thorts and groups",
                Tier = 3,
                Needs = "meltetix-edit",
                Purpose = "Keep the source, the document or the web page a thought came from one click away, instead of pasting a long address into the text.",
                How = "Lift the Meltetix for editing and click \"Add Link From Clipboard\" in the editing buttons, or drag a link or a file from your browser or desktop onto the Meltetix. Open it again with \"View In Browser\"; \"Copy Link To Clipboard\" and \"Remove Link From Meltetix\" are beside it.",
                Touch = "Use \"Add Link From Clipboard\" while editing; there is no drag and drop.",
                Modes = "Think",
                AiOps = "add_meltetix with link",
                Offer = "That Meltetix has a web address in its text. Put it in the Meltetix's link instead and it opens with one click, and the Meltetix keeps just the thought.",
                Actions = "AnalyticsAction.MeltetixAddHyperlink, AnalyticsAction.MeltetixAddFileLink, AnalyticsAction.OpenLinkedDocument",
            },
            new Feature
            {
                Id = "drop-in",
                Name = "Drag and drop text, links, pictures and files in",
                Area = "Thorts and groups",
                Tier = 3,
                Needs = "meltetix-add",
                Lesson = "bring-in",
                Purpose = "Bring material in from elsewhere (a list, an article, a set of links, photos, documents) without retyping it.",
                How = "Drag from another app, a web browser or your desktop and drop it on the sphere. Dropped text becomes Thorts: one per line, with long lines split into sentences, and any web address in it becomes a Meltetix linked to that page. A picture becomes a Meltetix showing it (and joins your picture library). A file or a link becomes a Meltetix linked to it, named after it. Drop onto an existing Meltetix instead to add to that Meltetix: text is added to its text, a picture is put on it, a link or file is attached to it.",
                Modes = "Think",
                Platforms = "Windows, Mac and the web app (not phones, tablets or headsets)",
                Actions = "AnalyticsAction.MeltetixDropText",
            },
            new Feature
            {
                Id = "meltetix-delete",
                Name = "Delete Thorts",
                Area = "Thorts and groups",
                Tier = 2,
                Needs = "meltetix-add",
                Purpose = "Remove Thorts you no longer want.",
                How = "Select a Meltetix and press Delete or Backspace. Or choose Delete from the Edit menu, then click each Meltetix, group or linked sphere to remove; press Escape to stop. Recently deleted Thorts are listed in the Search tab's Thorts list.",
                Touch = "Edit menu, then Delete, then tap what to remove.",
                Modes = "Think, Do",
                UiTarget = "help:Edit Menu",
                HelpKey = "Delete",
                AiOps = "delete_meltetix (thorts the AI added)",
                Actions = "InputMode.Deleting, AnalyticsAction.DeleteMeltetix, AnalyticsAction.GroupDelete",
            },
            new Feature
            {
                Id = "meltetix-copy-paste",
                Name = "Cut, copy and paste Thorts",
                Area = "Thorts and groups",
                Tier = 3,
                Needs = "select-several",
                Purpose = "Move or duplicate Thorts, including between spheres.",
                How = "Edit menu: Cut Thorts, Copy Thorts, Paste Thorts. Select All and Selection Marquee (drag a box) in the same menu select several at once.",
                Modes = "Think",
                UiTarget = "help:Edit Menu",
                HelpKey = "Edit Menu",
            },
            new Feature
            {
                Id = "meltetix-order",
                Name = "Order Thorts and groups",
                Area = "Thorts and groups",
                Tier = 3,
                Needs = "group-make",
                Purpose = "Set the reading order of Thorts in a group, and of the groups, which the Thorts list, Next/Previous Group and the board follow.",
                How = "Edit menu, then Order Thorts/Groups. You can also reorder by dragging rows in the Search tab's Thorts list.",
                Modes = "Think",
                UiTarget = "help:Edit Menu",
                Actions = "InputMode.OrderingThortsGroups",
            },
            new Feature
            {
                Id = "meltetix-raise",
                Name = "Raise a Meltetix to read it",
                Area = "Thorts and groups",
                Tier = 3,
                Needs = "mode-present",
                Purpose = "Read a long Meltetix comfortably without editing it.",
                How = "In Present or Explore mode, double-click a Meltetix to raise it towards you.",
                Modes = "Present, Explore",
                HelpKey = "Meltetix",
            },
            new Feature
            {
                Id = "group-make",
                Name = "Group Thorts",
                Area = "Thorts and groups",
                Tier = 1,
                Needs = "meltetix-add",
                Purpose = "Gather Thorts that belong together, so the sphere starts to show what goes with what.",
                How = "Drag a Meltetix until it touches another Meltetix; touching Thorts form a group with a boundary circle. Drag a Meltetix out of the circle to take it out of the group.",
                Modes = "Think",
                Lesson = "grouping",
                HelpKey = "Meltetix Group",
                AiOps = "create_group, move_meltetix",
                Actions = "InputMode.DraggingThorts",
            },
            new Feature
            {
                Id = "group-add",
                Name = "Add a group of empty Thorts",
                Area = "Thorts and groups",
                Tier = 2,
                Needs = "meltetix-add",
                Purpose = "Break an idea into parts: start a fresh cluster of seven empty Thorts and type straight into them.",
                How = "Click the \"Group\" button in the Add buttons at the top. The first Meltetix opens for typing; Tab moves through the rest.",
                Modes = "Think",
                UiTarget = "add-group",
                Lesson = "elaborate",
                HelpKey = "Add Group",
                Actions = "AnalyticsAction.InsertMeltetixGroup",
            },
            new Feature
            {
                Id = "group-name",
                Name = "Name a group",
                Area = "Thorts and groups",
                Tier = 1,
                Needs = "group-make",
                Purpose = "Say what a cluster is about, so it reads at a glance even when zoomed out.",
                How = "The same click-then-click as editing a Meltetix: click the group's boundary circle to select the group, click it again to type its name (a double-click does both). Right-clicking the circle goes straight to typing.",
                Touch = "Double-tap the boundary circle.",
                Modes = "Think",
                Lesson = "grouping",
                HelpKey = "Meltetix Group",
                AiOps = "rename_group",
                Actions = "InputMode.EditingMeltetixGroupText, AnalyticsAction.GroupRename, AnalyticsAction.GroupSelected",
            },
            new Feature
            {
                Id = "group-move",
                Name = "Move a group",
                Area = "Thorts and groups",
                Tier = 2,
                Needs = "group-make",
                Purpose = "Put related clusters near each other, so where things sit says something, and turn a group so it reads the right way up or faces its neighbours.",
                How = "Drag inside a group's boundary circle to move the group; drag on the circle's edge to turn it about its centre. Select several groups first (Ctrl+click each boundary circle) and moving or turning one carries them all: they move together, or turn together about the middle of the set. Which Thorts are in which group never changes while you do this; other groups move aside when you let go.",
                Modes = "Think",
                Lesson = "move-group (turning a group: turn-groups)",
                AiOps = "move_group, gather_groups, arrange",
                Actions = "InputMode.DraggingMeltetixGroup, InputMode.DraggingMeltetixGroupRotate, InputMode.DraggingMeltetixGroupFarSide",
            },
            new Feature
            {
                Id = "select-several",
                Name = "Select several Thorts or groups",
                Area = "Thorts and groups",
                Tier = 2,
                Needs = "group-make",
                Purpose = "Act on many things at once: move, turn, colour, cut, copy or delete them together.",
                How = "Ctrl+click Thorts or group boundary circles to add each to the selection (Ctrl+click again takes it out). Hold Shift and drag across empty sphere to draw a selection box; Selection Marquee and Select All in the Edit menu do the same. Right-click any step of a path to select every Meltetix and group on that path. With Thorts selected, Ctrl+right-click on empty sphere gathers them into a new group there. Then drag one to move them all, or use \"Apply To Selection\" in the Categories tab to colour them all.",
                Touch = "There is no Ctrl or Shift: use Select All and Selection Marquee in the Edit menu.",
                Modes = "Think",
                UiTarget = "help:Edit Menu",
                Actions = "InputMode.DraggingMarquee, AnalyticsAction.SelectPath",
            },

            // Connections
            new Feature
            {
                Id = "paths",
                Name = "Paths (connections)",
                Area = "Connections",
                Tier = 1,
                Needs = "meltetix-add",
                Purpose = "Show how two ideas relate: this leads to that, this answers that, this opposes that.",
                How = "Open the Paths tab, click a path type, then drag from one Meltetix or group to another. Press Escape when done. \"Delete Path Step\" in the Paths tab, then click path steps, removes them. Pointing at any step of a path lights the whole path. Dragging a step moves the whole path, with every Meltetix and group on it, round the sphere together. Right-clicking a step selects every Meltetix and group on the path, for example to colour them all at once.",
                Modes = "Think",
                UiTarget = "paths-tab",
                Lesson = "path-thorts (also path-meltetix-group, path-groups; moving a whole path: drag-paths)",
                Setting = "Paths Panel",
                HelpKey = "Paths Panel",
                AiOps = "connect, disconnect, name_connection",
                Actions = "InputMode.ApplyPath, InputMode.RemovePath, AnalyticsAction.PathStepAdd, AnalyticsAction.PathStepRemove, AnalyticsAction.PathStepReplace, AnalyticsAction.DragPath",
            },
            new Feature
            {
                Id = "path-types",
                Name = "Name and colour a kind of connection",
                Area = "Connections",
                Tier = 2,
                Needs = "paths",
                Purpose = "Put words on a relationship (\"depends on\", \"answers\") so the link explains itself.",
                How = "In the Paths tab, open a path type's menu (the three lines) and choose Edit to rename or recolour it. \"Add Path Type\" makes a new kind.",
                Modes = "Think",
                UiTarget = "paths-tab",
                Lesson = "name-pathtype",
                Setting = "Paths Panel",
                HelpKey = "Paths Panel",
                AiOps = "rename_path_type, recolour_path_type, name_connection",
                Actions = "AnalyticsAction.PathTypeAdd, AnalyticsAction.PathTypeDelete",
            },

            // Colour and images
            new Feature
            {
                Id = "categories",
                Name = "Categories (colour)",
                Area = "Colour and pictures",
                Tier = 2,
                Needs = "meltetix-add",
                Purpose = "Colour Thorts and groups by a dimension that cuts across groups: risk and opportunity, status, who said it.",
                How = "Open the Categories tab, click a category, then click Thorts or group circles to colour them. Edit a category from its menu to rename it or change its colour. \"Apply To Selection\" colours everything selected. \"Group By\" regroups the Thorts by category, one group per category. Editing a category also sets its text colour, the colour of #highlighted words in it, and a picture for it.",
                Modes = "Think",
                UiTarget = "categories-tab",
                Lesson = "categorise (groups only: categorise-group)",
                Setting = "Categories Panel",
                HelpKey = "Categories Panel",
                AiOps = "set_category, set_group_category, add_category, rename_category, recolour_category",
                Offer = "Your groups are all one colour. Colouring them by what they mean (say, risks in red, ideas in green) lets you read the whole sphere at a glance.",
                Actions = "InputMode.ApplyCategory, AnalyticsAction.MeltetixCategoryChange, AnalyticsAction.GroupCategories, AnalyticsAction.CategoryAdd, AnalyticsAction.CategoryDelete, AnalyticsAction.CategoryColorChange, AnalyticsAction.CategoryTextColorChange, AnalyticsAction.CategoryImportantTextColorChange, AnalyticsAction.CategoryPictureAdd, AnalyticsAction.CategoryPictureRemove",
            },
            new Feature
            {
                Id = "category-sets",
                Name = "Several ways of colouring (category sets)",
                Area = "Colour and pictures",
                Tier = 3,
                Needs = "categories",
                Purpose = "Colour the same Thorts by more than one dimension, and switch between them.",
                How = "In the Categories tab choose \"Add New Category Set\" from the drop-down at the top, or click \"Library\" to reuse a saved set. Switch sets from that drop-down, or the Category Sets menu at the top.",
                Modes = "Think (switching also in Present)",
                UiTarget = "help:Category Sets Menu",
                Setting = "Categories Panel",
                HelpKey = "Categories Panel",
                AiOps = "set_category with categorySet",
                Actions = "AnalyticsAction.CategorySetAdd, AnalyticsAction.CategorySetRemove, AnalyticsAction.SwitchCategorySet",
            },
            new Feature
            {
                Id = "category-library",
                Name = "Category Set Library",
                Area = "Colour and pictures",
                Tier = 4,
                Needs = "category-sets",
                Purpose = "Save a colouring scheme once and reuse it on other spheres.",
                How = "Categories tab, then \"Library\": add the current set to your library, or add a saved set to this sphere.",
                Modes = "Think",
                UiTarget = "categories-tab",
                Setting = "Categories Panel",
                HelpKey = "Categories Panel",
                Actions = "AnalyticsAction.CategorySetAddFromLibrary, AnalyticsAction.CategorySetAddToLibrary, AnalyticsAction.CategorySetRemoveFromLibrary, AnalyticsAction.CategorySetUpdateFromLibrary",
            },
            new Feature
            {
                Id = "pictures",
                Name = "Pictures on Thorts",
                Area = "Colour and pictures",
                Tier = 3,
                Needs = "meltetix-add",
                Purpose = "Give a Meltetix an image: faster to recognise, and it makes a sphere feel like yours.",
                How = "Open the Pictures tab, pick a library from the drop-down (your own, the shared library, or pictures already on this sphere), click a picture, then click a Meltetix. \"Upload\" adds your own; on a desktop you can drag an image file onto a Meltetix. The tab's other buttons: Remove (then click Thorts to take their pictures off), Copy (then click a Meltetix to copy its picture into your library) and Rename (rename a picture in your library).",
                Modes = "Think",
                UiTarget = "pictures-tab",
                Lesson = "add-picture",
                Setting = "Pictures Panel",
                HelpKey = "Pictures Panel",
                Offer = "A picture on a few key Thorts makes them easy to spot from across the sphere.",
                Actions = "InputMode.ApplyPicture, InputMode.PictureCopy, InputMode.PictureRemove, InputMode.Renaming, AnalyticsAction.MeltetixPictureAdd, AnalyticsAction.MeltetixPictureRemove, AnalyticsAction.PictureAddToLibrary",
            },
            new Feature
            {
                Id = "picture-search",
                Name = "Search the internet for pictures",
                Area = "Colour and pictures",
                Tier = 4,
                Needs = "pictures",
                Purpose = "Find a fitting image without leaving Garvivo.",
                How = "Pictures tab, choose \"Internet Search\" in the drop-down, type a search, click a picture to add it to your library.",
                Modes = "Think",
                UiTarget = "pictures-tab",
                Paid = Cost.Premium,
                Setting = "Pictures Panel",
                HelpKey = "Pictures Panel",
                Actions = "AnalyticsAction.PictureSearch",
            },
            new Feature
            {
                Id = "themes",
                Name = "Themes (sphere look)",
                Area = "Colour and pictures",
                Tier = 3,
                Purpose = "Change the sphere's colours, background and surface.",
                How = "Open the Themes tab and click a theme. \"Add New Theme\" makes your own, \"Customize Sphere\" changes only this sphere, and \"Set As Default\" on a theme's menu uses it for new spheres.",
                Modes = "Think",
                UiTarget = "tab:Themes",
                Setting = "Themes Panel",
                HelpKey = "Themes Panel",
            },

            // Layout and arrangements
            new Feature
            {
                Id = "arrangements",
                Name = "Arrangements (alternative layouts)",
                Area = "Layout",
                Tier = 3,
                Needs = "group-move",
                Purpose = "Try organising the same Thorts a different way without losing the way you have them now, and switch between the versions.",
                How = "Open the Arrange tab and click \"New\" to copy the current layout into a new arrangement; click an arrangement to go to it. Its menu has Rename, Delete, Adopt Groups, Adopt Paths, Adopt Sphere Size and Distribute Groups. N and P, or Next Arrangement and Previous Arrangement in the Actions menu, step between arrangements.",
                Modes = "Think (stepping also in Present and Explore)",
                UiTarget = "arrangements-tab",
                Setting = "Arrangements Panel",
                HelpKey = "Arrangements Panel",
                AiOps = "create_arrangement, switch_arrangement, rename_arrangement, delete_arrangement, reorder_arrangements",
                Offer = "You have been moving these groups around a lot. An arrangement keeps this layout safe while you try another, and you can flip between them.",
            },
            new Feature
            {
                Id = "distribute-groups",
                Name = "Distribute Groups",
                Area = "Layout",
                Tier = 3,
                Needs = "arrangements",
                Purpose = "Spread crowded groups evenly over the whole sphere.",
                How = "Arrange tab, an arrangement's menu, then Distribute Groups.",
                Modes = "Think",
                UiTarget = "arrangements-tab",
                Setting = "Arrangements Panel",
                AiOps = "distribute_groups",
                Actions = "AnalyticsAction.DistributeGroups",
            },
            new Feature
            {
                Id = "sphere-resize",
                Name = "Resize the sphere",
                Area = "Layout",
                Tier = 3,
                Needs = "group-move",
                Lesson = "resize-sphere (desktop)",
                Purpose = "Make room for more groups, or bring a few closer together.",
                How = "Edit menu, then Resize Sphere, and turn the wheel. Ctrl+T grows it and Ctrl+G shrinks it. Or drag the sphere's rim (its outer edge) outwards or inwards.",
                Modes = "Think",
                UiTarget = "help:Edit Menu",
                HelpKey = "Sphere",
                Actions = "InputMode.DraggingSphereSize, InputMode.ResizingSphere",
            },

            // Moving around
            new Feature
            {
                Id = "rotate-zoom",
                Name = "Turn and zoom the sphere",
                Area = "Moving around",
                Tier = 1,
                Purpose = "See a different part of the sphere, or get closer to read.",
                How = "Drag the sphere's surface to turn it; flick it and it keeps spinning (Momentum, in User Settings). Scroll wheel, the up and down arrow keys, W and S, or + and - zoom. \"Rotate\" in the Actions menu turns it 90 degrees. Drag in the space outside the sphere's edge to tilt the view round, the way you would turn a page on a table. Alt+click a spot to bring the point behind it, on the far side of the sphere, to the front; Alt+Shift+click brings the spot you clicked to the front.",
                Touch = "Drag to turn, pinch to zoom.",
                Lesson = "drag-sphere",
                HelpKey = "Sphere",
                Actions = "InputMode.DraggingSphere, InputMode.DraggingUpVectorCamera, AnalyticsAction.SpinForwards, AnalyticsAction.FocusLocation",
            },
            new Feature
            {
                Id = "next-group",
                Name = "Step through groups",
                Area = "Moving around",
                Tier = 2,
                Needs = "group-make",
                Purpose = "Visit each cluster in turn, front and centre.",
                How = "Left and right arrow keys, or Next Group and Previous Group in the Actions menu.",
                UiTarget = "help:Actions Menu",
                Lesson = "nav-groups",
                HelpKey = "Next Group",
                Actions = "AnalyticsAction.FocusGroup",
            },
            new Feature
            {
                Id = "sphere-history-nav",
                Name = "Back and forward between spheres",
                Area = "Moving around",
                Tier = 3,
                Needs = "sphere-go-linked",
                Purpose = "Return to the sphere you were just on.",
                How = "Next Sphere and Previous Sphere in the Actions menu step through the spheres you have visited.",
                UiTarget = "help:Actions Menu",
                HelpKey = "Previous Sphere",
            },
            new Feature
            {
                Id = "undo",
                Name = "Undo and redo",
                Area = "Moving around",
                Tier = 2,
                Needs = "meltetix-add",
                Purpose = "Take back a change.",
                How = "Undo and Redo in the Edit menu (the Actions menu in some layouts).",
                Modes = "Think",
                UiTarget = "help:Edit Menu",
                HelpKey = "Undo",
                Actions = "AnalyticsAction.Undo, AnalyticsAction.Redo",
            },

            // How you work
            new Feature
            {
                Id = "mode-think",
                Name = "Think mode",
                Area = "Working modes",
                Tier = 2,
                Purpose = "Build the sphere: add, edit, group, connect, colour and picture Thorts.",
                How = "The mode buttons at the top: the middle one is the mode you are in, the ones beside it switch. Clicking the middle one goes back to the main menu.",
                UiTarget = "mode-think",
                HelpKey = "Think Mode",
                AiOps = "set_working_mode",
                Actions = "WorkingMode.Think",
            },
            new Feature
            {
                Id = "mode-do",
                Name = "Do mode (the board)",
                Area = "Working modes",
                Tier = 3,
                Needs = "group-make",
                Purpose = "Work through the thinking: the same Thorts as a kanban board, one column per group and one card per Meltetix. Moving a card to another column moves the Meltetix into that group.",
                How = "Click the Do mode button at the top. Drag cards between columns, the + at the right of the selected column's name to add a card (select a card first), \"Add Group\" for a new column, the navigation bar or a sideways drag on a column to slide along the board, and the search box to filter it. The sphere stays visible behind the board.",
                UiTarget = "mode-do",
                Lesson = "do-mode (with adding a column: do-mode-full)",
                HelpKey = "Do Mode",
                AiOps = "set_working_mode",
                Offer = "These read like tasks. Do mode lays the same Thorts out as a board, one column per group, so you can move them along.",
                Actions = "WorkingMode.Do",
            },
            new Feature
            {
                Id = "mode-present",
                Name = "Present mode",
                Area = "Working modes",
                Tier = 3,
                Purpose = "Look at spheres without changing them, and play or build journeys.",
                How = "Click the Present mode button at the top. The Journeys tabs live here.",
                UiTarget = "mode-present",
                Lesson = "play-journey",
                Setting = "Present Mode",
                HelpKey = "Present Mode",
                AiOps = "set_working_mode",
                Actions = "WorkingMode.Present",
            },
            new Feature
            {
                Id = "mode-explore",
                Name = "Explore mode",
                Area = "Working modes",
                Tier = 3,
                Purpose = "Sit with what you have built, with every button and panel out of the way.",
                How = "Click the Explore mode button at the top. Space steps through arrangements. The mode button is the way back.",
                UiTarget = "mode-explore",
                Lesson = "explore-mode",
                Setting = "Explore Mode",
                HelpKey = "Explore Mode",
                AiOps = "set_working_mode",
                Offer = "There is a lot here now. Explore mode hides every button so you can just look at it.",
                Actions = "WorkingMode.Explore",
            },
            new Feature
            {
                Id = "board-search",
                Name = "Search the board",
                Area = "Working modes",
                Tier = 3,
                Needs = "mode-do",
                Purpose = "Show only the columns and cards that mention something.",
                How = "In Do mode, type in the board's search box; every word must match. X clears it.",
                Modes = "Do",
                HelpKey = "Board Search",
            },
            new Feature
            {
                Id = "journeys-play",
                Name = "Play a journey",
                Area = "Journeys",
                Tier = 3,
                Needs = "mode-present",
                Purpose = "Take a guided tour of a sphere, stop by stop.",
                How = "In Present mode open \"Public J'neys\" or \"My J'neys\", click a journey, then \"Play\". The side arrows step through it. A public journey's steps are read aloud; \"Voice: on\" under the Next arrow turns that off.",
                Modes = "Present",
                UiTarget = "journey-play",
                Lesson = "play-journey",
                HelpKey = "Public Journeys Panel",
                AiOps = "play_journey",
                Actions = "WorkingMode.PlayTrip",
            },
            new Feature
            {
                Id = "journeys-make",
                Name = "Make a journey",
                Area = "Journeys",
                Tier = 4,
                Needs = "journeys-play",
                Purpose = "Show your thinking to someone else as a narrated tour, in the order you want them to see it.",
                How = "Present mode, \"My J'neys\", \"New\". Frame what you want and click \"Add View\", or select a Meltetix or group and click \"Add Item\". Each step's menu has Description (the narration), Update to Current View, Update to Selected Item and Delete. The journey's menu renames it, publishes or unpublishes it (Publish makes it public; Get Public URL copies its link) or deletes it.",
                Modes = "Present",
                UiTarget = "journey-new",
                Lesson = "make-journey",
                Paid = Cost.PremiumToCreate,
                HelpKey = "My Journeys Panel",
                AiOps = "create_journey, add_journey_step, edit_journey_step, reorder_journey_steps, rename_journey, delete_journey",
                Offer = "You are sharing this sphere. A journey walks someone through it stop by stop, in the order you choose.",
            },

            // Spheres
            new Feature
            {
                Id = "sphere-new",
                Name = "Start a new sphere",
                Area = "Spheres",
                Tier = 2,
                Purpose = "A new subject gets its own sphere.",
                How = "Click the \"Sphere\" button in the Add buttons at the top, name it and choose public or private.",
                Modes = "Think",
                UiTarget = "add-sphere",
                Lesson = "add-sphere (single gate)",
                HelpKey = "Add Sphere",
                Actions = "AnalyticsAction.CreateSphere",
            },
            new Feature
            {
                Id = "sphere-list",
                Name = "Your spheres",
                Area = "Spheres",
                Tier = 2,
                Purpose = "Find and open your spheres; keep the important ones as favourites and archive old ones.",
                How = "The Search tab, \"Spheres\": click one to open it. The drop-down shows All, Favourites or Archive. Each sphere's menu has Open, Rename, Copy, Mark as Favourite, Archive Sphere (Restore Sphere brings it back), Delete, Add to Organisation and Get Sphere URL. F5 refreshes the list. Drag a sphere from the list onto the open sphere to link it there, or onto a Meltetix to embed it in that Meltetix (see Linked spheres and Embedded spheres).",
                UiTarget = "tab:Search",
                HelpKey = "Spheres Panel",
                Actions = "AnalyticsAction.UpdateSphereList, WorkingMode.Archive",
            },
            new Feature
            {
                Id = "sphere-rename",
                Name = "Rename a sphere",
                Area = "Spheres",
                Tier = 3,
                Needs = "sphere-list",
                Purpose = "Give a sphere a better name.",
                How = "Click the sphere's name at the top, or Rename on its menu in the sphere list.",
                HelpKey = "Sphere Information",
            },
            new Feature
            {
                Id = "sphere-copy",
                Name = "Copy a sphere",
                Area = "Spheres",
                Tier = 4,
                Needs = "sphere-list",
                Purpose = "Start from a sphere you can see but not change, or keep a version before a big rework.",
                How = "Sphere menu (top right), Copy Sphere; or Copy on the sphere's menu in the list. Someone else's sphere can be copied only if its owner allows copies (being public is not enough); the copy is yours to edit. A free account may copy its own public spheres, as public spheres; other copies need Premium. To reuse a sphere you may not copy, drag it onto a Meltetix to embed it instead.",
                UiTarget = "help:Sphere Menu",
                HelpKey = "Sphere Menu",
                Paid = Cost.Premium,
            },
            new Feature
            {
                Id = "sphere-url",
                Name = "Link to a place on a sphere",
                Area = "Spheres",
                Tier = 3,
                Purpose = "Send someone straight to what you are looking at.",
                How = "Sphere menu, Get Sphere URL copies a link to the current view.",
                UiTarget = "help:Sphere Menu",
            },
            new Feature
            {
                Id = "sphere-list-browser",
                Name = "List all Thorts in a browser",
                Area = "Spheres",
                Tier = 4,
                Purpose = "Read or print a sphere as a plain list.",
                How = "Sphere menu, List All Thorts In Browser.",
                UiTarget = "help:Sphere Menu",
                Platforms = "Desktop",
            },
            new Feature
            {
                Id = "linked-spheres",
                Name = "Linked spheres",
                Area = "Spheres",
                Tier = 3,
                Needs = "sphere-new",
                Purpose = "When one subject keeps pointing at another, give the other its own sphere and keep the two connected; click the linked sphere to go there.",
                How = "Click the \"Link\" button in the Add buttons (Link Sphere in the Add menu on a narrow screen) to make a new sphere linked to this one, or \"Add Link to Sphere\" on a sphere's menu in the list. To link a sphere you already have, drag it from the Search tab's Spheres list and drop it on empty space on the open sphere: it is linked there. Linking needs you to be able to edit the sphere you drop; one you can only view is embedded in a new Meltetix at that spot instead. Linked spheres float beside the main one; drag them to place them, click one to open it. Ctrl+L shows the main sphere only. \"Open Default Links\" on a sphere's menu opens it with its own linked spheres rather than those of the sphere you came from.",
                Modes = "Think",
                UiTarget = "add-link",
                Lesson = "add-link (single gate; linking one you already have, from the Spheres list: link-from-list)",
                Setting = "Linked Spheres",
                HelpKey = "Linked Spheres",
                Offer = "This sphere is getting big. A group that is a subject of its own could become its own sphere, linked to this one, and you click straight between them.",
                Actions = "AnalyticsAction.LinkAdd, AnalyticsAction.InsertNewLinkedSphere",
            },
            new Feature
            {
                Id = "embedded-spheres",
                Name = "Embedded spheres",
                Area = "Spheres",
                Tier = 3,
                Needs = "sphere-list",
                Lesson = "embed-from-list",
                Purpose = "Put a whole sphere inside one Meltetix: the detail lives behind a single idea.",
                How = "Click the \"Embed\" button in the Add buttons (Embed Sphere in the Add menu on a narrow screen) to make a new sphere inside a Meltetix. To embed a sphere you already have, drag it from the Search tab's Spheres list and drop it on a Meltetix (an empty one works well): any sphere you can view can be embedded, including ones whose owner does not allow copies, and you can place that Meltetix anywhere and connect it with paths. Right-click the Meltetix (long-press on touch) to go into the embedded sphere.",
                Modes = "Think",
                UiTarget = "help:Add Embedded Sphere",
                Setting = "Embedded Spheres",
                HelpKey = "Embedded Spheres",
            },
            new Feature
            {
                Id = "save",
                Name = "Saving",
                Area = "Spheres",
                Tier = 2,
                Purpose = "Keep your work.",
                How = "Spheres save automatically. Sphere menu, Save saves now. A private sphere on a free account is kept on this device only; Premium syncs it to the cloud and your other devices.",
                UiTarget = "help:Sphere Menu",
            },

            // Networks of spheres
            new Feature
            {
                Id = "sphere-go-linked",
                Name = "Go to a linked sphere and back",
                Area = "Sphere networks",
                Tier = 3,
                Needs = "linked-spheres",
                Lesson = "linked-travel",
                Purpose = "Move between related subjects: each linked sphere is one click away, and so is the way back.",
                How = "Click a linked sphere floating beside the main one: it flies to the centre and becomes the sphere you are on, with its own linked spheres round it. The sphere you came from is usually among them, so click it to go back; Previous Sphere in the Actions menu always takes you back, and Next Sphere forward again.",
                Touch = "Tap a linked sphere to go to it.",
                UiTarget = "help:Actions Menu",
                Setting = "Linked Spheres",
            },
            new Feature
            {
                Id = "sphere-go-embedded",
                Name = "Go into an embedded sphere and back out",
                Area = "Sphere networks",
                Tier = 3,
                Needs = "embedded-spheres",
                Lesson = "embedded-travel",
                Purpose = "Open up the detail behind one idea, then rise back to the bigger picture.",
                How = "Right-click the Meltetix that holds the sphere, or click the small sphere at the centre of that Meltetix: the sphere grows out of the Meltetix and becomes the sphere you are on. To come back out, zoom out (scroll the wheel back): first the neighbourhood view, then keep zooming out and you rise into the sphere you came from. Zooming in again takes you back down. Previous Sphere in the Actions menu also goes back.",
                Touch = "Long-press the Meltetix to go in; pinch to zoom out and rise back up.",
                Setting = "Embedded Spheres",
            },
            new Feature
            {
                Id = "linked-sphere-arrange",
                Name = "Arrange linked spheres",
                Area = "Sphere networks",
                Tier = 4,
                Needs = "sphere-go-linked",
                Lesson = "arrange-linked",
                Purpose = "Put each linked sphere beside the part of this sphere it relates to, and turn it so the right side faces you.",
                How = "Drag a linked sphere to move it round the main sphere; it stays where you leave it (stored on the sphere you are on). Right-drag a linked sphere to turn it about its own centre; the turn is stored on that linked sphere, so you need to be able to edit it. Ctrl+click the tube joining a linked sphere to remove the link (or Delete in the Edit menu, then click the linked sphere).",
                Touch = "Drag to move a linked sphere. Turning (right-drag) and Ctrl+click need a mouse.",
                Modes = "Think",
                Setting = "Linked Spheres",
                Actions = "InputMode.DraggingLinkedSphere, InputMode.RotatingLinkedSphere, AnalyticsAction.LinkRemove",
            },
            new Feature
            {
                Id = "neighbourhood-view",
                Name = "Neighbourhood view",
                Area = "Sphere networks",
                Tier = 4,
                Needs = "sphere-go-linked",
                Lesson = "neighbourhood-view",
                Purpose = "Step back and see the network round the sphere you are on: its linked spheres and the spheres linked to those.",
                How = "Zoom out past your sphere (scroll the wheel back, the down arrow key, or -): it shrinks to take its place among its linked spheres, and one more ring of linked spheres appears. Click any of them to go there. Zoom back in, or click your own sphere, to return to normal view. Zoom out further still to rise to the sphere above: the one you came down from, or the Default Parent Sphere.",
                Touch = "Pinch to zoom out past the sphere.",
                Setting = "Linked Spheres",
            },
            new Feature
            {
                Id = "sphere-network",
                Name = "Build a network of spheres",
                Area = "Sphere networks",
                Tier = 4,
                Needs = "sphere-go-embedded, paths",
                Lesson = "build-network",
                Purpose = "Gather spheres (yours, or any you can view) into a network you design: you decide which sphere connects to which, without changing the spheres themselves. Good for a course, a body of research or a portfolio.",
                How = "On a sphere of your own, embed each sphere in a Meltetix (drag it from the Search tab's Spheres list onto a Meltetix), then connect those Thorts with paths. Now go into one of the embedded spheres: the spheres your paths connect it to float round it as its linked spheres, in place of its own links, and you can travel between them. You can drag them into place; their positions are kept for this network. Zoom out to rise back to the sphere you built it on. \"Open Default Links\" on a sphere's menu in the Spheres list opens that sphere with its own links again.",
                Modes = "Think",
            },
            new Feature
            {
                Id = "default-parent-sphere",
                Name = "Default Parent Sphere (sphere map)",
                Area = "Sphere networks",
                Tier = 4,
                Needs = "neighbourhood-view",
                Lesson = "neighbourhood-view",
                Purpose = "See the spheres round you as Thorts on one sphere, and start a network from a network you already have.",
                How = "On a sphere you did not go into from another, zoom out through the neighbourhood view and keep going: Garvivo rises into a Default Parent Sphere made on the spot, with each sphere that was round you embedded in a Meltetix. Go into any of them from there. It is not saved: Sphere menu, Copy Sphere keeps it as your own sphere named \"Sphere Map\" and the date, which you can then rearrange, add to and connect with paths to make your own network.",
                Touch = "Pinch to zoom out through the neighbourhood view.",
                UiTarget = "help:Sphere Menu",
                Paid = Cost.PremiumToCreate,
            },

            // Sharing and collaboration
            new Feature
            {
                Id = "share-people",
                Name = "Share a sphere with people",
                Area = "Sharing and collaboration",
                Tier = 3,
                Needs = "sphere-new",
                Purpose = "Think with someone else on the same sphere.",
                How = "Open the Share tab: \"People\" shares with people you already share with, \"Share\" with someone new. Each person's menu sets what they may do: View, Edit, View (No Copy) or Edit (No Copy) (no copies of the sphere), Owner (transfer) to hand the sphere over if they accept, or Remove.",
                HelpKey = "Sharing Panel",
                UiTarget = "tab:Share",
                Paid = Cost.Premium,
                Actions = "AnalyticsAction.SharingAddUser",
                Offer = null,
            },
            new Feature
            {
                Id = "publish",
                Name = "Publish (make public)",
                Area = "Sharing and collaboration",
                Tier = 3,
                Needs = "sphere-new",
                Purpose = "Let anyone see a sphere on the web and in the public newsfeed.",
                How = "Share tab, \"Publish\". It asks first. \"Unpublish\" makes it private again (keeping a private sphere in the cloud needs Premium).",
                UiTarget = "tab:Share",
                HelpKey = "Sharing Panel",
            },
            new Feature
            {
                Id = "collaborate-live",
                Name = "Work together live",
                Area = "Sharing and collaboration",
                Tier = 4,
                Needs = "share-people",
                Purpose = "Edit the same sphere at the same time as someone else and see each other's changes as they happen.",
                How = "Open a sphere that is shared with you, or that you shared, while the other person has it open. The Share tab lists who you are collaborating with right now.",
                Paid = Cost.Premium,
                UiTarget = "tab:Share",
                HelpKey = "Sharing Panel",
            },
            new Feature
            {
                Id = "invite",
                Name = "Invite friends",
                Area = "Sharing and collaboration",
                Tier = 3,
                Purpose = "Ask someone to join Garvivo.",
                How = "Open the Invite tab.",
                UiTarget = "tab:Invite",
                HelpKey = "Invite Panel",
            },
            new Feature
            {
                Id = "organisations",
                Name = "Organisations",
                Area = "Sharing and collaboration",
                Tier = 4,
                Needs = "share-people",
                Purpose = "Keep a team's spheres together under one organisation.",
                How = "\"Add to Organisation\" on a sphere's menu in the sphere list. If you belong to one organisation, \"Single Org Mode\" in User Settings shows only its spheres.",
                Paid = Cost.Premium,
            },

            // Finding things
            new Feature
            {
                Id = "search",
                Name = "Search",
                Area = "Finding things",
                Tier = 2,
                Needs = "meltetix-add",
                Purpose = "Find a Meltetix on this sphere, or a sphere among yours, by what it says.",
                How = "Open the Search tab, choose \"Thorts\" or \"Spheres\", and type. Click a result to go to it. The Thorts list can also show unarranged and recently deleted Thorts.",
                UiTarget = "tab:Search",
                HelpKey = "Search Panel",
                Offer = "With this many Thorts, the Search tab finds one by any word in it and flies you there.",
            },
            new Feature
            {
                Id = "newsfeed",
                Name = "Newsfeed",
                Area = "Finding things",
                Tier = 3,
                Purpose = "See what changed recently: on public spheres, on spheres shared with you, on this sphere and its linked spheres, or your own activity.",
                How = "Open the News tab and choose from the drop-down at the top. Click an entry to go to the change. \"Filter by User\" shows one person's changes.",
                UiTarget = "tab:News",
                HelpKey = "Newsfeed Panel",
            },
            new Feature
            {
                Id = "history",
                Name = "History (earlier versions)",
                Area = "Finding things",
                Tier = 3,
                Needs = "meltetix-delete",
                Purpose = "See what a sphere looked like before, and get an earlier version back as a new sphere.",
                How = "Open the History tab and click a version to preview it; copy the preview from the Sphere menu to keep it. Not available on public spheres.",
                UiTarget = "tab:History",
                Setting = "History Panel",
                HelpKey = "History Panel",
                Offer = "You have deleted quite a bit this session. The History tab keeps earlier versions of the sphere, in case you want something back.",
            },

            // Help and settings
            new Feature
            {
                Id = "help-mode",
                Name = "Help mode",
                Area = "Help and settings",
                Tier = 2,
                Purpose = "Find out what any button, tab or part of the screen does.",
                How = "Click the \"?\" button (or Sphere menu, \"I'm lost...Help!\"), then click the thing you want explained.",
                UiTarget = "help-button",
                Setting = "Garvivo Help",
                HelpKey = "Main Menu",
                Actions = "InputMode.Help",
            },
            new Feature
            {
                Id = "settings",
                Name = "User Settings",
                Area = "Help and settings",
                Tier = 3,
                Purpose = "Choose which panels and modes you see, and turn sounds, full screen and momentum on or off.",
                How = "From the main menu (click the middle mode button), open User Settings. Switches: Sounds, Open in Full Screen, Present Mode, Explore Mode, Linked Spheres, Embedded Spheres, Arrangements Panel, History Panel, Categories Panel, Paths Panel, Pictures Panel, Themes Panel, Garvivo Help, Momentum.",
                HelpKey = "User Settings",
            },
            new Feature
            {
                Id = "account",
                Name = "Your account and Premium",
                Area = "Help and settings",
                Tier = 2,
                Purpose = "Log in or out, register, reset your password, and see or change your subscription.",
                How = "From the main menu, My Account. Premium (or a paid organisation) adds: private spheres kept in the cloud and synced, sharing private spheres, making journeys, internet picture search, and a larger daily AI allowance.",
                HelpKey = "My Account",
            },
            new Feature
            {
                Id = "fullscreen",
                Name = "Full screen",
                Area = "Help and settings",
                Tier = 3,
                Purpose = "Give the sphere the whole screen.",
                How = "Sphere menu, Toggle Fullscreen; or \"Open in Full Screen\" in User Settings.",
                UiTarget = "help:Sphere Menu",
                Platforms = "Desktop",
            },

            // The AI
            new Feature
            {
                Id = "ai-assist",
                Name = "The AI (Assist, Teach, Notice)",
                Area = "AI",
                Tier = 2,
                Purpose = "Think with an AI that reads your sphere: ask it anything, have it build or tidy structure, get lessons when they help, and get observations about your thinking.",
                How = "Open the AI tab and type. Three switches: Assist (it answers and acts), Teach (short lessons when useful), Notice (it may point things out unasked). \"Turn off AI\" on any callout switches all three off.",
                UiTarget = "chat-tab",
                Lesson = "intro (ai-panel)",
                Paid = Cost.Allowance,
                HelpKey = "AI Panel",
                AiOps = "set_ai_posture",
            },
            new Feature
            {
                Id = "ai-import",
                Name = "Turn a document into a sphere",
                Area = "AI",
                Tier = 3,
                Needs = "ai-assist, sphere-new",
                Purpose = "Start from something you already have (notes, an article, a report, a transcript): the AI reads it and lays it out as named groups of Thorts with paths showing how the parts relate, ready for you to rework.",
                How = "Copy the text, paste it into the AI tab's message box with what you want (for example \"turn this into a sphere\" or \"pull out the main arguments and how they connect\"), and send. The AI builds on the sphere you have open, so start a new sphere first for a new subject. It cannot open web pages or files itself: paste the text in. A very long document may be too much for one message; send it a section at a time. To bring in text line by line instead, without the AI, drag it onto the sphere (Drag and drop).",
                Modes = "Think",
                UiTarget = "chat-tab",
                Paid = Cost.Allowance,
                AiOps = "add_meltetix, create_group, rename_group, connect (from the pasted text)",
                Offer = "You are typing in material you already have written down. Paste it into the AI tab and ask it to turn it into a sphere: it sorts it into groups for you to rework.",
            },
            new Feature
            {
                Id = "ai-connect",
                Name = "Connect an outside AI (Local AI Agent)",
                Area = "AI",
                Tier = 4,
                Needs = "ai-assist",
                Purpose = "Let an AI app on your computer (such as Claude) read and edit your spheres.",
                How = "User Settings, switch on \"Local AI Agent\", then copy the MCP URL from the Connect AI Assistant box into the AI app; \"How To Connect\" opens the setup guide.",
                Platforms = "Windows and Mac",
            },
            new Feature
            {
                Id = "dictation",
                Name = "Speech dictation",
                Area = "AI",
                Tier = 3,
                Needs = "meltetix-edit",
                Purpose = "Speak a Meltetix instead of typing it.",
                How = "While editing a Meltetix, the dictation button beside it.",
                Platforms = "Headset",
            },
        };

        // The tier names, indexed by Tier.
        public static readonly string[] TierNames =
        {
            "", "fundamental", "core", "building out", "advanced",
        };

        // Find a feature by id, ignoring case. Built on first use.
        private static Dictionary<string, Feature> _byId;

        /// <summary>
        /// Returns the record whose Id matches id, compared ordinally and ignoring case, or null
        /// when id is null, empty or unknown. The id is not trimmed, so "meltetix-add " with a
        /// trailing space finds nothing, while ForAction does trim the names it indexes. Example:
        /// Find("Meltetix-Add") returns the "Add a Meltetix" record.
        /// </summary>
        public static Feature Find(string id)
        {
            // Returning here means a null or empty id never triggers the build and never reaches
            // TryGetValue, which throws ArgumentNullException on a null key.
            if (string.IsNullOrEmpty(id)) { return null; }
            // The map is built on the first call with a real id and then reused for the life of
            // the process. It is never rebuilt, so a record whose Id is reassigned after this
            // point is still found only under its old Id.
            if (_byId == null)
            {
                // OrdinalIgnoreCase compares character by character with case folded and no
                // culture rules. "UNDO" and "undo" therefore hit the same entry here, while
                // ForAction's map stays case-sensitive.
                var map = new Dictionary<string, Feature>(System.StringComparer.OrdinalIgnoreCase);
                // Unlike Dictionary.Add, the indexer does not throw on a repeated key. If two
                // records shared an Id, the later one in All would replace the earlier, the
                // reverse of ForAction, where the first record to name an action keeps it.
                foreach (var f in All) { map[f.Id] = f; }
                // The static field is set only after the loop has filled the local map, so a later
                // call finds either no map or a complete one from this call, never one this call
                // left half-built.
                _byId = map;
            }

            // An unknown id falls through to null rather than throwing, so callers handle a
            // missing feature and an empty id the same way.
            return _byId.TryGetValue(id, out var feature) ? feature : null;
        }

        // The hook for an action: which feature is the one to offer when a
        // user did this. Derived from each feature's own Actions field on
        // first use, so naming an action in a feature is how an action gets
        // a feature.
        private static Dictionary<string, string> _byAction;

        /// <summary>
        /// Maps a signal to the Id of the feature whose Actions text names it, or returns null.
        /// Example: "AnalyticsAction.Undo" maps to "undo". It returns the Id string rather than the
        /// record, so pass the result to Find to get the Feature. Matching is exact and
        /// case-sensitive, and the signal is not trimmed, so " AnalyticsAction.Undo" with a leading
        /// space finds nothing.
        /// </summary>
        public static string ForAction(string signal)
        {
            // A null or empty signal returns before the map is built, which also keeps a null key
            // away from TryGetValue.
            if (string.IsNullOrEmpty(signal)) { return null; }
            // Built once, on the first real call, from the Actions text of every record in All.
            // Later edits to a record's Actions are not seen, because the map is never rebuilt.
            if (_byAction == null)
            {
                // Ordinal comparison makes action names case-sensitive, so "analyticsaction.undo"
                // would not match. Ids in Find, by contrast, ignore case.
                var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
                // Records are visited in list order, which is why the first-wins rule below
                // depends on where a record sits in All.
                foreach (var f in All)
                {
                    // A record with no Actions text, such as "meltetix-next" or "themes", adds no
                    // keys, so this method never returns that record's Id.
                    if (string.IsNullOrEmpty(f.Actions)) { continue; }
                    // Example: splitting "InputMode.Deleting, AnalyticsAction.DeleteMeltetix,
                    // AnalyticsAction.GroupDelete" on commas gives three parts. The second and
                    // third start with a space.
                    foreach (var part in f.Actions.Split(','))
                    {
                        // Trimming removes the space after each comma, so the stored keys are
                        // exactly the action names, for example "AnalyticsAction.DeleteMeltetix".
                        // A signal therefore has to match without any padding.
                        var name = part.Trim();
                        // An empty part, such as a trailing or doubled comma would produce, is
                        // skipped. The ContainsKey test stops a later record from overwriting an
                        // action an earlier record already claimed.
                        if (name.Length > 0 && !map.ContainsKey(name))
                        {
                            // Example: "InputMode.EditingText" appears only in the "meltetix-edit"
                            // record, so that signal maps to "meltetix-edit".
                            // "InputMode.EditingMeltetixGroupText" is a separate key, stored for
                            // "group-name".
                            map[name] = f.Id; // first feature that names it wins
                        }
                    }
                }

                // As in Find, the static field is set only once the map is complete.
                _byAction = map;
            }

            // A signal that no record names returns null, the same as an empty signal, so a caller
            // cannot tell the two apart from the result.
            return _byAction.TryGetValue(signal, out var id) ? id : null;
        }

        // The ids of the features a feature depends on, from its Needs field.
        public static IEnumerable<string> NeedsOf(Feature f)
        {
            // A null record or an empty Needs gives an empty sequence, never null, so callers can
            // loop over the result directly. Because this is an iterator, nothing here runs until
            // the sequence is enumerated, and it runs again on each enumeration.
            if (f == null || string.IsNullOrEmpty(f.Needs)) { yield break; }
            // Example: "sphere-go-embedded, paths" from the "sphere-network" record splits into
            // "sphere-go-embedded" and " paths".
            foreach (var part in f.Needs.Split(','))
            {
                // Trimming drops the space after the comma, giving "paths". Names are returned as
                // written, with no check that Find knows them and no removal of repeats.
                var name = part.Trim();
                // Empty parts from a stray comma are skipped rather than returned as empty ids.
                if (name.Length > 0) { yield return name; }
            }
        }

        // What a feature costs, said plainly. The Cost enum is the machine
        // form; this is the words a user reads.
        public static string CostText(Cost c)
        {
            // Each named Cost except Free has its own wording here. ToPrompt prints the result
            // after "COST: ", and only for records whose Paid is not Free.
            switch (c)
            {
                // Used by records such as "picture-search" and "share-people", where the feature
                // as a whole needs Premium.
                case Cost.Premium:
                    return "Premium";
                // Used by records such as "journeys-make" and "default-parent-sphere": using the
                // feature is free, but making one's own needs Premium.
                case Cost.PremiumToCreate:
                    return "free to use; making your own needs Premium";
                // Used by records such as "ai-assist" and "ai-import": the feature runs on a free
                // daily allowance that Premium raises.
                case Cost.Allowance:
                    return "free daily allowance; Premium raises it";
                // Free lands here. So would any number cast to Cost that the enum does not name,
                // so an unexpected value reads as "free" instead of throwing.
                default:
                    return "free";
            }
        }

        /// <summary>The inventory as text, for the AI's own instructions: one
        /// line per feature, grouped under its area, with the tier names from
        /// TierNames. Each line holds what the feature is, how it is done,
        /// what it costs, what to learn first, what its lesson is called,
        /// where it can be hidden and what the AI can do itself.
        /// </summary>
        /// <param name="helpText">The app's own help text for a HelpKey, passed
        /// in by the caller. Short texts are added to the line.</param>
        /// <param name="compact">Prints each feature on one short line, with
        /// the how-to detail left out, for when the full list is too big.</param>
        public static string ToPrompt(Func<string, string> helpText = null, bool compact = false)
        {
            // One builder collects the whole text. Records are appended in All's order, so within
            // each area the output follows the list's learning order.
            var sb = new StringBuilder();
            // In compact mode a one-line note comes first, before any area heading. It tells the
            // reader the how-to detail is missing and which tags to use instead.
            if (compact)
            {
                // The note refers to POINT and LESSON, the same tags each compact line carries. If
                // the compact line format below changes, this note must change with it.
                sb.Append("(Compact list: this sphere is very large, so how-to detail is left out. Answer from the names; ")
                  .Append("point with POINT; offer the LESSON to walk them through it.)\n");
            }

            // Null before the loop, and every record in All sets Area, so the first record always
            // opens a heading.
            string lastArea = null;
            // Both modes walk the same records in the same order; only the text written for each
            // record differs.
            foreach (var f in All)
            {
                // Headings follow adjacency, not a grouping step. A heading is written only when
                // Area differs from the previous record's, using an ordinal, case-sensitive
                // comparison. An area whose records were split by another area would therefore get
                // two headings, and "Layout" and "layout" would count as different areas.
                if (f.Area != lastArea)
                {
                    // Remembering the area means the following records of the same area add no
                    // heading.
                    lastArea = f.Area;
                    // The leading newline leaves a blank line before each heading, because every
                    // record line already ends with its own newline. In full mode the whole text
                    // therefore starts "\n## Thorts and groups\n".
                    sb.Append("\n## ").Append(lastArea).Append('\n');
                }

                // A compact line keeps the name, id, tier number, prerequisites, cost, pointer and
                // lesson. It drops purpose, how-to, touch, modes, setting, platforms, AI
                // operations and help text, which make up most of each full line.
                if (compact)
                {
                    // Example: the first record comes out as "- Add a Meltetix [meltetix-add] TIER
                    // 1 POINT: help:Add Meltetix LESSON: intro". It has no Needs and its Paid is
                    // Free, so neither FIRST nor COST appears.
                    sb.Append("- ").Append(f.Name).Append(" [").Append(f.Id).Append(']');
                    // Only the tier number is printed here, so there is no TierNames lookup and no
                    // upper bound to check. A Tier of 0 prints nothing.
                    if (f.Tier > 0) { sb.Append(" TIER ").Append(f.Tier); }
                    // Needs goes out raw, spaces included. Example: the "ai-import" record gives "
                    // FIRST: ai-assist, sphere-new".
                    if (!string.IsNullOrEmpty(f.Needs)) { sb.Append(" FIRST: ").Append(f.Needs); }
                    // A record that never sets Paid carries Cost.Free, the enum's zero value, and
                    // prints no cost.
                    if (f.Paid != Cost.Free) { sb.Append(" COST: ").Append(CostText(f.Paid)); }
                    // UiTarget and Lesson are tested against null, not with IsNullOrEmpty, so an
                    // empty string would still print the tag with nothing after it.
                    if (f.UiTarget != null) { sb.Append(" POINT: ").Append(f.UiTarget); }
                    if (f.Lesson != null) { sb.Append(" LESSON: ").Append(f.Lesson); }
                    sb.Append('\n');
                    // Skipping the rest of the loop means helpText is never called in compact
                    // mode, so the caller's help lookup costs nothing on this path.
                    continue;
                }

                // A full line opens the same way as a compact one. It then adds detail in a fixed
                // order: tier name, purpose and how-to, prerequisites, touch, modes, cost,
                // setting, platforms, pointer, lesson, AI operations and help text.
                sb.Append("- ").Append(f.Name).Append(" [").Append(f.Id).Append("]");
                // TierNames holds five entries with an empty one at index 0, so only tiers 1 to 4
                // get a label. A tier of 0, or anything above 4, prints no tier part at all
                // instead of indexing past the array.
                if (f.Tier > 0 && f.Tier < TierNames.Length)
                {
                    // Example: Tier 2 gives " (TIER 2, core)" and Tier 4 gives " (TIER 4,
                    // advanced)".
                    sb.Append(" (TIER ").Append(f.Tier).Append(", ").Append(TierNames[f.Tier]).Append(')');
                }
                // Purpose and How are appended without a null test. StringBuilder.Append with a
                // null string adds nothing, so a record lacking one would still get the colon and
                // the separating space.
                sb.Append(": ").Append(f.Purpose).Append(' ').Append(f.How);
                // Only a record with prerequisites gets this clause.
                if (!string.IsNullOrEmpty(f.Needs))
                {
                    // The raw Needs text is followed by a full stop. Example: " LEARN FIRST:
                    // meltetix-add."
                    sb.Append(" LEARN FIRST: ").Append(f.Needs).Append('.');
                }

                // TOUCH gets no added full stop because the Touch texts in the list end with their
                // own. The Modes, Platforms, pointer, Lesson and AiOps clauses each add one.
                if (f.Touch != null) { sb.Append(" TOUCH: ").Append(f.Touch); }
                // Modes texts such as "Think, Do (cards)" end without a stop, hence the appended
                // '.'.
                if (f.Modes != null) { sb.Append(" MODES: ").Append(f.Modes).Append('.'); }
                // Free records print no cost clause, matching the compact form.
                if (f.Paid != Cost.Free)
                {
                    // Example: "journeys-make" gets " COST: free to use; making your own needs
                    // Premium."
                    sb.Append(" COST: ").Append(CostText(f.Paid)).Append('.');
                }

                // Setting names the User Settings switch. A record without one, such as "undo",
                // gets no "Can be hidden" clause.
                if (f.Setting != null)
                {
                    // The switch name is quoted. Example: the "paths" record gives " Can be
                    // hidden: User Settings "Paths Panel"."
                    sb.Append(" Can be hidden: User Settings \"").Append(f.Setting).Append("\".");
                }

                // Platforms is set only on records limited to some devices. Example: "fullscreen"
                // gives " ONLY ON: Desktop."
                if (f.Platforms != null) { sb.Append(" ONLY ON: ").Append(f.Platforms).Append('.'); }
                // The full form labels the pointer as a quoted uiTarget value, while the compact
                // form prints it bare after "POINT:". Values such as "help:Edit Menu",
                // "tab:Search" or "paths-tab" go out exactly as written.
                if (f.UiTarget != null) { sb.Append(" POINT: uiTarget \"").Append(f.UiTarget).Append("\"."); }
                // Lesson text can carry notes in brackets, such as "categorise (groups only:
                // categorise-group)", and is printed unchanged.
                if (f.Lesson != null) { sb.Append(" LESSON: ").Append(f.Lesson).Append('.'); }
                // AiOps lists operation names in the record's own words, such as "delete_meltetix
                // (thorts the AI added)", and is printed unchanged.
                if (f.AiOps != null) { sb.Append(" YOU CAN DO IT: ").Append(f.AiOps).Append('.'); }
                // The app's help entry, capped: this list goes into every
                // request, and a text the How already starts with is skipped.
                if (helpText != null && f.HelpKey != null)
                {
                    // Starts as null, so a callback that throws leaves nothing to print.
                    string help = null;
                    // The callback belongs to the caller and may throw. The empty catch swallows
                    // any exception, so one failing key drops only that record's help text and the
                    // rest of the list still builds.
                    try { help = helpText(f.HelpKey); }
                    catch { /* the text is extra colour, never required */ }
                    // Three tests apply. The text must be non-empty and shorter than 700
                    // characters; a 700-character text is dropped whole, not cut. Its first 40
                    // characters, or all of it when shorter, must not appear anywhere in How, not
                    // just at the start. string.Contains compares ordinally and with case.
                    // Example: a 25-character help text already found inside How is left out.
                    if (!string.IsNullOrEmpty(help) && help.Length < 700
                        && !f.How.Contains(help.Substring(0, Math.Min(40, help.Length))))
                    {
                        // Newlines become spaces so the help text stays on the record's single
                        // line. No full stop is added after it.
                        sb.Append(" HELP TEXT: ").Append(help.Replace('\n', ' '));
                    }
                }

                // Every record, full or compact, ends with exactly one newline. The next heading's
                // leading newline relies on this to leave a single blank line.
                sb.Append('\n');
            }

            // The text is rebuilt on every call, since nothing caches it, and helpText is called
            // again for each HelpKey each time.
            return sb.ToString();
        }

        // One feature of the app, as plain data.
        public sealed class Feature
        {
            /// <summary>
            /// The key Find looks up, ignoring case, and the value ForAction returns. Other
            /// records' Needs texts refer to a record by this value.
            /// </summary>
            public string Id;
            /// <summary>
            /// Printed first on each ToPrompt line, before the bracketed Id.
            /// </summary>
            public string Name;
            /// <summary>
            /// ToPrompt starts a new heading whenever this differs from the previous record's Area,
            /// so records sharing an Area must be adjacent in All.
            /// </summary>
            public string Area;
            /// <summary>
            /// Gets a label only for 1 to 4, the labelled indexes of TierNames. The compact form
            /// prints the number for any value above 0.
            /// </summary>
            public int Tier;
            /// <summary>
            /// Comma-separated ids. NeedsOf splits and trims them; ToPrompt prints the text
            /// unchanged.
            /// </summary>
            public string Needs;
            /// <summary>
            /// Printed in the full form straight after the colon, followed by a space and How.
            /// </summary>
            public string Purpose;
            /// <summary>
            /// Besides being printed, this text is searched by ToPrompt for the opening of the help
            /// entry, so help that repeats it is left out.
            /// </summary>
            public string How;
            /// <summary>
            /// Null leaves out the TOUCH clause. The texts set here end with their own full stop,
            /// which ToPrompt relies on.
            /// </summary>
            public string Touch;
            /// <summary>
            /// Printed with an added full stop; null leaves out the MODES clause.
            /// </summary>
            public string Modes;
            /// <summary>
            /// Printed in both forms, quoted as a uiTarget in full and bare in compact.
            /// </summary>
            public string UiTarget;
            /// <summary>
            /// Printed in both forms exactly as written, bracketed notes included.
            /// </summary>
            public string Lesson;
            /// <summary>
            /// Defaults to Cost.Free when the initializer leaves it out. That is why most records
            /// never set it, and such records print no cost.
            /// </summary>
            public Cost Paid;
            /// <summary>
            /// The label of a User Settings switch, quoted in the full form's "Can be hidden"
            /// clause.
            /// </summary>
            public string Setting;
            /// <summary>
            /// The key passed to ToPrompt's helpText callback. The text it returns is added only in
            /// the full form, subject to the length and repeat tests.
            /// </summary>
            public string HelpKey;
            /// <summary>
            /// Printed after "YOU CAN DO IT:" in the full form only.
            /// </summary>
            public string AiOps;
            /// <summary>
            /// Printed after "ONLY ON:" in the full form only.
            /// </summary>
            public string Platforms;
            public string Offer;
            /// <summary>
            /// Comma-separated action names read only by ForAction, which trims each one and
            /// matches it case-sensitively. ToPrompt does not print this field.
            /// </summary>
            public string Actions;
        }

        // What a feature costs.
        public enum Cost
        {
            /// <summary>
            /// Zero, so an unset Paid field reads as Free. CostText's default branch returns "free"
            /// for it, and ToPrompt leaves out the COST clause.
            /// </summary>
            Free = 0,
            /// <summary>
            /// CostText words this as plain "Premium".
            /// </summary>
            Premium = 1,
            /// <summary>
            /// CostText words this as free to use, with making one's own needing Premium.
            /// </summary>
            PremiumToCreate = 2,
            /// <summary>
            /// CostText words this as a free daily allowance that Premium raises.
            /// </summary>
            Allowance = 3,
        }
    }
}
