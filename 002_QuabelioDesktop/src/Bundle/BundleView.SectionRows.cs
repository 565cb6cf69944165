/*
 * Builds, in code, the control tree for one section heading row of the bundle view. Each part
 * binds by path to the row's data context: the drag state, indent, letter, title and counts, plus
 * the subsection, sort and remove commands. BuildSectionRow lays out a band holding a five-column
 * grid and gives its "more" button a flyout menu. MenuItem, SortItem and MenuSeparator build the
 * menu entries, and Glyph looks up their icon geometry in the application resources. Nothing is
 * shared between calls, so each call returns a fresh tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle
{
    public sealed partial class BundleView : UserControl, IBundleHost
    {
        /// <summary>
        /// One section heading row: a drag grip, the section letter, the
        /// heading, a count chip and a menu to add a sub-section, sort the
        /// section or remove the heading.
        /// </summary>
        static Control BuildSectionRow()
        {
            // The outer Panel is the row's root and carries the "dragging" class, driven through
            // BindClass by IsDragging, while the band inside carries the layout.
            var row = new Panel();
            row.BindClass("dragging", new Binding("IsDragging"), null);

            var band = new Border { Padding = new Thickness(4, 4, 8, 4) };
            band.Classes.Add("band");
            band.Classes.Add("draggroup");
            // The band's margin comes from Indent, so a row's depth is set by its data rather than
            // by fixed padding here.
            band.Bind(Layoutable.MarginProperty, new Binding("Indent"));
            row.Children.Add(band);

            // Columns, left to right: a 16-pixel grip, the letter (sized to content), the heading
            // (taking all remaining width), the count chip and the tools (both sized to content).
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,Auto,*,Auto,Auto"),
                ColumnSpacing     = 6,
                Margin            = new Thickness(0, 8, 0, 2),
            };
            band.Child = grid;

            // The grip stays in the grid's default column 0 and gets no Data in this method,
            // unlike the dots path further down.
            var grip = new Path();
            grip.Classes.Add("grip");
            grip.Classes.Add("draghandle");
            ToolTip.SetTip(grip, "Drag to move the section");
            grid.Children.Add(grip);

            var letter = new Border();
            Grid.SetColumn(letter, 1);
            letter.Classes.Add("letter");
            // When HasLetter is false the letter box is hidden, and its Auto column can collapse
            // to nothing.
            letter.Bind(Visual.IsVisibleProperty, new Binding("HasLetter"));
            var letterText = new TextBlock();
            letterText.Bind(TextBlock.TextProperty, new Binding("Letter"));
            letter.Child = letterText;
            grid.Children.Add(letter);

            // The placeholder shows only while Title is empty.
            var heading = new TextBox { PlaceholderText = "No heading: these sit above the sections" };
            Grid.SetColumn(heading, 2);
            heading.Classes.Add("heading");
            heading.Bind(TextBox.TextProperty, new Binding("Title"));
            grid.Children.Add(heading);

            var count = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(2, 0, 2, 0),
            };
            Grid.SetColumn(count, 3);
            count.Classes.Add("countchip");
            // The chip shows the short CountShort text, and hovering it gives the fuller
            // CountLine.
            count.Bind(ToolTip.TipProperty, new Binding("CountLine"));
            var countText = new TextBlock();
            countText.Bind(TextBlock.TextProperty, new Binding("CountShort"));
            count.Child = countText;
            grid.Children.Add(count);

            var tools = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                Spacing           = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tools, 4);
            tools.Classes.Add("hover-tools");
            grid.Children.Add(tools);

            var more = new Button();
            more.Classes.Add("bare");
            more.Classes.Add("icon");
            ToolTip.SetTip(more, "Sub-section, sort, remove");
            tools.Children.Add(more);

            // Menu entries stack inside a bordered panel that becomes the flyout's content.
            var items = new StackPanel();
            var menu  = new Border { Child = items };
            menu.Classes.Add("menu");

            var flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Content   = menu,
            };
            // Both the presenter and the content get the "menu" class, so styles can reach either
            // one.
            flyout.FlyoutPresenterClasses.Add("menu");

            var subsectionTitle = new TextBlock();
            // This title is bound, so its wording can follow the row's state, while the note below
            // it stays fixed.
            subsectionTitle.Bind(TextBlock.TextProperty, new Binding("SubsectionLine"));
            var subsection = MenuItem("G.Indent", subsectionTitle,
                                      "A.1, A.2 … under its section, with its own bookmark and index heading");
            // ToggleSubsection and the other commands resolve against the row's data context,
            // not against this view.
            subsection.Bind(Button.CommandProperty, new Binding("ToggleSubsection"));
            items.Children.Add(subsection);

            items.Children.Add(MenuSeparator());

            var sortHead = new TextBlock { Text = "SORT THIS SECTION" };
            sortHead.Classes.Add("mhead");
            items.Children.Add(sortHead);

            items.Children.Add(SortItem("description", "By description, A to Z",
                                        "Passing over “The”, as a book of authorities is"));
            items.Children.Add(SortItem("name", "By file name",
                                        "Numbers as numbers: Tab 2 before Tab 10"));
            items.Children.Add(SortItem("id", "By document ID",
                                        "HGL.001.0002 before HGL.001.0010; any without an ID go last"));
            items.Children.Add(SortItem("date", "By date",
                                        "Oldest first; any without a date go last"));

            var removeSeparator = MenuSeparator();
            // This separator and the remove entry both follow CanRemove, so a row that can't be
            // removed shows neither of them.
            removeSeparator.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
            items.Children.Add(removeSeparator);

            var remove = MenuItem("G.Trash", new TextBlock { Text = "Remove the heading" },
                                  "Its documents join the section before. You can undo it.");
            remove.Classes.Add("danger");
            remove.Bind(Button.CommandProperty, new Binding("Remove"));
            remove.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
            items.Children.Add(remove);

            // The flyout is attached only after all its entries are built. Clicking the button
            // opens it below, aligned to the button's right edge.
            more.Flyout = flyout;

            // If the "G.More" resource is missing, Glyph returns null and the dots path draws
            // nothing.
            var dots = new Path { Data = Glyph("G.More") };
            dots.Classes.Add("g");
            dots.Classes.Add("dots");
            more.Content = dots;

            return row;
        }

        /// <summary>A menu entry: a glyph, then a title over a note.</summary>
        static Button MenuItem(string glyph, Control title, string note)
        {
            // The icon sits in column 0 (Auto). The title and note stack in column 1, which takes
            // the remaining width.
            var icon = new Path { Data = Glyph(glyph) };
            icon.Classes.Add("g");

            var meta = new TextBlock { Text = note };
            meta.Classes.Add("meta");

            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            // The title is passed in as a control, not a string, so callers can give a bound
            // TextBlock such as the subsection line.
            text.Children.Add(title);
            text.Children.Add(meta);

            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing     = 11,
            };
            content.Children.Add(icon);
            content.Children.Add(text);

            // Every entry gets the "bare" and "mi" classes. Callers may add more, such as "danger"
            // for remove.
            var button = new Button { Content = content };
            button.Classes.Add("bare");
            button.Classes.Add("mi");
            return button;
        }

        static Button SortItem(string key, string title, string note)
        {
            // Each sort entry uses the same "G.Sort" glyph and differs only in its title, note and
            // key.
            var item = MenuItem("G.Sort", new TextBlock { Text = title }, note);
            item.Bind(Button.CommandProperty, new Binding("SortBy"));
            // Every sort entry shares SortBy; only this key ("description", "name", "id" or
            // "date") tells them apart.
            item.CommandParameter = key;
            return item;
        }

        static Border MenuSeparator()
        {
            // The separator is an empty Border with no size or brush set here; its look comes only
            // from what the "msep" class supplies.
            var separator = new Border();
            separator.Classes.Add("msep");
            return separator;
        }

        /// <summary>
        /// Glyph returns null when there is no current application, when the key isn't found, or
        /// when the resource isn't a Geometry. The "as" cast turns a wrong type into null instead
        /// of throwing.
        /// </summary>
        static Geometry? Glyph(string key) =>
            Application.Current?.FindResource(key) as Geometry;
    }
}
