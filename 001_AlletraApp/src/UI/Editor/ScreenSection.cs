/*
 * Builds the inspector sections for a clip that shows a library screen, with one editor per key of
 * the clip's screen JSON. Each editor writes straight into the shared `data` object and calls
 * `Changed`, which marks it dirty. Changed either commits at once or restarts a 1400 ms idle
 * timer. `Commit` sends a deep clone of `data` to `model.RerenderScreen`. The binder `b` collects
 * callbacks that read `data` back into controls on `b.Refresh()`. The list editors rebuild through
 * regions tied to `version`, which `Structure` increments.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Text;
using Windows.UI;
using Windows.Foundation;
namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal sealed class ScreenSection
{
    /// <summary>
    /// Model that owns the clip; reads screen jobs and brand colours from it and sends each
    /// committed copy of `data` back to it.
    /// </summary>
    private readonly EditorModel model;
    private readonly Binder b;
    private readonly Guid clipId;
    private readonly string screenId;
    /// <summary>
    /// The clip's live screen JSON, edited in place by every control; the model only sees it
    /// through the clone made in `Commit`.
    /// </summary>
    private readonly JsonObject data;
    /// <summary>
    /// Debounce timer for text and number edits; it is single-shot and restarted by each `Changed`,
    /// so it fires 1400 ms after the last edit.
    /// </summary>
    private readonly UiTimer idle;
    /// <summary>
    /// Set by any edit and cleared by `Commit`, so a commit with nothing new does not re-render.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// True while a hooked text box has keyboard focus; one flag is shared by all hooked boxes.
    /// </summary>
    private bool focused;
    /// <summary>
    /// Incremented on every add or remove in a list; the list regions are given `() =&gt; version`
    /// and rebuild from it.
    /// </summary>
    private int version;

    private ScreenSection(EditorModel model, Binder b, OverlayClip clip, string screenId, JsonObject data)
    {
        this.model = model;
        this.b = b;
        clipId = clip.Id;
        this.screenId = screenId;
        this.data = data;
        idle = UiTimers.CreateWeakTimer(DispatcherQueue.GetForCurrentThread());
        idle.Interval = TimeSpan.FromMilliseconds(1400);
        idle.IsRepeating = false;
        // While a box is focused the tick just re-arms the timer, so a render never starts
        // mid-typing; the blur handler in `Hook` commits instead.
        idle.Tick += (_, _) => { if (focused) { idle.Start(); } else { Commit(); } };
    }

    public static IEnumerable<UIElement>? Build(EditorModel model, Binder b, OverlayClip clip)
    {
        // Returns null, so no section appears, when the clip has no screen id, the id is not in
        // `ScreenLibrary`, or the model has no data for the clip.
        string? id = ProjectEditor.ScreenId(clip);
        if (id == null || ScreenLibrary.Find(id) is not { } screen) return null;
        JsonObject? screenData = model.ScreenData(clip);
        if (screenData == null) return null;
        // `Sections` is an iterator, so keys are read and controls are built only when the caller
        // enumerates the result.
        return new ScreenSection(model, b, clip, id, screenData).Sections(screen);
    }

    /// <summary>The screen's own fields first, then its style pickers and its colours, each in
    /// a section of their own.</summary>
    private IEnumerable<UIElement> Sections(MotionScreen screen)
    {
        // Splits the ordered keys into three disjoint groups: style and colour keys are removed
        // from the plain fields, and each group keeps the order from `Keys`.
        List<string> all = Keys();
        var fields = all.Where(k => !StyleKeys.Contains(k) && !ColourKeys.Contains(k)).ToList();
        var style = all.Where(StyleKeys.Contains).ToList();
        var colours = all.Where(ColourKeys.Contains).ToList();

        StackPanel fieldsStack = UI.VStack(14);
        foreach (string key in fields) fieldsStack.Children.Add(Field(key));
        // The render progress row sits at the end of the first section; its region is given the
        // current job's name, or "" when no job matches this clip.
        fieldsStack.Children.Add(InspectorParts.Region(b, () => model.ScreenJobs.FirstOrDefault(j => j.Clip == clipId)?.Name ?? "", _ => Progress()));
        var section = UI.Section(screen.Name, fieldsStack);
        // Unloading the section flushes any edit still waiting on the idle timer, so closing the
        // inspector does not lose it.
        section.Unloaded += (_, _) => Commit();
        yield return section;

        if (style.Count > 0)
        {
            StackPanel looks = UI.VStack(14);
            foreach (string key in style) looks.Children.Add(Field(key));
            yield return UI.Section("Style", looks);
        }
        if (colours.Count > 0)
        {
            StackPanel colourFields = UI.VStack(8);
            foreach (string key in colours) colourFields.Children.Add(ColourRow(key));
            yield return UI.Section("Colour", colourFields);
        }
    }

    /// <summary>
    /// Only the Titles screen gets a colour section; on every other screen this set is empty, so
    /// `color` and `accent` fall into the plain fields there.
    /// </summary>
    private HashSet<string> ColourKeys => screenId switch
    {
        "titles" => new HashSet<string> { "color", "accent" },
        _ => new HashSet<string>(),
    };

    private List<string> Keys()
    {
        // Keys listed in `Order` come first in that order; the rest follow in ordinal order.
        int Rank(string k)
        {
            // A key missing from `Order` ranks 99, which is past every index in the 28-entry
            // array. Example: keys kicker, zeta, title sort as kicker (0), title (1), zeta (99).
            int i = Array.IndexOf(Order, k);
            return i >= 0 ? i : 99;
        }
        // These keys, and any key ending in "At", are never shown as fields, although they stay in
        // `data` and go out with every commit.
        var skip = new HashSet<string> { "duration", "marks", "from", "to", "before", "after", "image" };
        // On the Type screen the kicker row only shows with the kicker look.
        if (screenId == "type" && data["look"]?.GetValue<string>() != "kicker") skip.Add("kicker");
        return data.Select(p => p.Key)
            .Where(k => !skip.Contains(k) && !k.EndsWith("At", StringComparison.Ordinal))
            .OrderBy(Rank).ThenBy(k => k, StringComparer.Ordinal).ToList();
    }

    private void Changed(bool now = false)
    {
        dirty = true;
        if (now) { Commit(); return; }
        idle.Stop();
        idle.Start();
    }

    private void Commit()
    {
        // Stopping first keeps a pending tick from committing the same state a second time.
        idle.Stop();
        if (!dirty) return;
        // Cleared before the model call, so an edit made during re-rendering marks the section
        // dirty again rather than being treated as sent.
        dirty = false;
        // A deep clone gives the model a snapshot that later in-place edits to `data` cannot
        // change.
        model.RerenderScreen(clipId, (JsonObject)data.DeepClone());
    }

    /// <summary>The clip's render bar; it disappears with the job.</summary>
    private UIElement? Progress()
    {
        var job = model.ScreenJobs.FirstOrDefault(j => j.Clip == clipId);
        // With no job for this clip the region shows nothing.
        if (job == null) return null;
        // The bar's range is 0 to 1, matching `job.Progress`. The label truncates to a whole
        // percent, so 0.456 shows "Rendering 45%".
        ProgressBar bar = new() { Minimum = 0, Maximum = 1, Value = job.Progress, Height = 4, Foreground = Tokens.AccentText };
        TextBlock label = UI.Wrap(UI.Text($"Rendering {(int)(job.Progress * 100)}%", 11, color: Tokens.SecondaryText));
        UiTimer timer = UiTimers.CreateWeakTimer(DispatcherQueue.GetForCurrentThread());
        timer.Interval = TimeSpan.FromMilliseconds(120);
        // Polls the job every 120 ms; the lambda holds on to the job object found when the row was
        // built.
        timer.Tick += (_, _) => { bar.Value = job.Progress; label.Text = $"Rendering {(int)(job.Progress * 100)}%"; };
        timer.Start();
        var host = UI.HStack(8, new Border { Width = 110, VerticalAlignment = VerticalAlignment.Center, Child = bar }, label);
        // Stops the polling when the row leaves the tree.
        host.Unloaded += (_, _) => timer.Stop();
        return host;
    }

    /// <summary>
    /// Maps a key to its display label, and a few keys read differently per screen. Any other key
    /// just gets its first letter upper-cased, so "prompt" becomes "Prompt".
    /// </summary>
    private static string Title(string key, string screen) => key switch
    {
        "name" => "Name", "url" => "URL", "look" => "Look",
        "them" => "Their column", "us" => "Your column", "sub" => "Subtitle", "style" => screen is "type" or "titles" ? "Animation" : "Style",
        "text" => screen == "titles" ? "Types first" : "Text",
        "y" => "Height on screen",
        "words" => "Words", "retype" => "Then becomes", "pick" => "Picked result", "now" => "Current milestone",
        "ground" => "Background", "color" => "Text colour", "accent" => "Highlight colour",
        _ => char.ToUpperInvariant(key[0]) + key[1..],
    };

    private UIElement Label(string key) => UI.Text(Title(key, screenId), 11, UI.Medium, Tokens.SecondaryText);

    /// <summary>
    /// Chooses an editor from the JSON shape of the value. An array whose first item is an object
    /// gets the object list, and any other array, including an empty one, gets the string list. A
    /// bool gets a toggle, a string gets a picker or text input, a number gets a numeric box, and
    /// anything else gets an empty border.
    /// </summary>
    private UIElement Field(string key)
    {
        var value = data[key];
        if (value is JsonArray arr) return arr.Count > 0 && arr[0] is JsonObject ? ObjectList(key) : StringList(key);
        if (value is JsonValue v)
        {
            // Bool is tried before string and number. A toggle commits at once, with no idle
            // delay.
            if (v.TryGetValue(out bool flag))
                return UI.ToggleRow(b, Title(key, screenId), () => data[key]?.GetValue<bool>() ?? false, x => { data[key] = x; Changed(true); });
            if (v.TryGetValue(out string? text))
            {
                // String keys in `StyleKeys` become pickers. The Titles screen's `style` gets the
                // still-image picker, and other text fields commit after idle.
                var row = StyleKeys.Contains(key)
                    ? (UIElement)(key == "style" && screenId == "titles" ? TitlePicker() : Menu(key))
                    : LibraryParts.InputField(b, () => data[key]?.GetValue<string>() ?? "", x => { data[key] = x; Changed(); }, "", true);
                return UI.VStack(6, Label(key), row);
            }
            if (v.TryGetValue(out double _))
                return NumberRow(key);
        }
        return new Border();
    }

    private UIElement NumberRow(string key)
    {
        // Numeric editor. Text is parsed with the invariant culture, so "1.5" is accepted whatever
        // the system locale is. Text that does not parse leaves `data` unchanged.
        var box = LibraryParts.PlainTextBox("", 12.5);
        box.TextAlignment = TextAlignment.Right;
        box.FontFamily = Tokens.Mono;
        bool updating = false;
        box.TextChanged += (_, _) =>
        {
            // `updating` is true only while `load` writes the box, so filling the box on refresh
            // is not taken as a user edit.
            if (updating) return;
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
            {
                data[key] = x; Changed();
            }
        };
        Hook(box);
        Action load = () =>
        {
            // Leaves the box alone while it has focus, so a refresh triggered elsewhere cannot
            // overwrite what the user is typing.
            if (focused && box.FocusState != FocusState.Unfocused) return;
            updating = true;
            box.Text = Format(data[key]?.GetValue<double>() ?? 0);
            updating = false;
        };
        b.Add(load);
        // Called once now to fill the box, and registered with the binder for later refreshes.
        load();
        var unit = new Border
        {
            Width = 96, CornerRadius = new CornerRadius(8), MinHeight = 32,
            Padding = new Thickness(10, 6, 10, 6), Background = Tokens.Field, Child = box,
        };
        return UI.Row(Label(key), unit, 8);
    }

    /// <summary>
    /// Display order for known keys. Note that `look` and `size` are not listed, so they rank 99
    /// and sort by name after these.
    /// </summary>
    private static readonly string[] Order =
    {
        "kicker", "title", "number", "value", "prefix", "suffix", "label", "name", "role", "quote", "text", "query", "status", "prompt", "us", "them", "center", "button", "url", "version", "retype", "words", "sub", "style", "kind", "ground", "color", "accent",
    };
    /// <summary>
    /// Keys edited with a picker instead of free text; `Sections` also uses this set to group them
    /// under "Style".
    /// </summary>
    private static readonly HashSet<string> StyleKeys = new() { "style", "kind", "look", "ground", "size" };

    /// <summary>What a numeric readout shows: no trailing noise, dot decimal.</summary>
    private static string Format(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Flush on blur; while a box has focus the idle commit waits.</summary>
    private void Hook(TextBox box)
    {
        // Sets the shared `focused` flag, which holds off the idle commit and the `load` refresh
        // in `NumberRow`.
        box.GotFocus += (_, _) => focused = true;
        box.LostFocus += (_, _) => { focused = false; Commit(); };
    }

    // ---- Lists and colours ------------------------------------------------------------------

    /// <summary>Rows of editable text, add and remove.</summary>
    private UIElement StringList(string key)
    {
        // Casts up front, so a value that is not an array throws when the field is built, not
        // later inside the region.
        _ = (JsonArray)data[key]!;
        return InspectorParts.Region(b, () => version, inner =>
        {
            StackPanel host = UI.VStack(6, Label(key));
            var arr = (JsonArray)data[key]!;
            for (int i = 0; i < arr.Count; i++)
            {
                // Each row captures its own index. The setter checks it against the array's
                // current length before writing, because the array may have shrunk since the row
                // was made.
                int index = i;
                var row = LibraryParts.InputField(inner, () => ((data[key] as JsonArray)?.ElementAtOrDefault(index)?.GetValue<string>()) ?? "",
                    x => { if (data[key] is JsonArray a && index < a.Count) { a[index] = x; Changed(); } }, "", false);
                // Removing or adding changes the row count, so both go through `Structure`, which
                // bumps `version`, commits at once and refreshes.
                host.Children.Add(Removable(row, () => { ((JsonArray)data[key]!).RemoveAt(index); Structure(); }));
            }
            host.Children.Add(AddRow(AddTitle(key), () => { ((JsonArray)data[key]!).Add(""); Structure(); }));
            return host;
        });
    }

    /// <summary>Rows of small fields, one per key of each item; keys ending in "At" stay hidden.</summary>
    private UIElement ObjectList(string key)
    {
        return InspectorParts.Region(b, () => version, inner =>
        {
            StackPanel host = UI.VStack(6, Label(key));
            var arr = (JsonArray)data[key]!;
            for (int i = 0; i < arr.Count; i++)
            {
                int index = i;
                var obj = (JsonObject)arr[i]!;
                var row = UI.HStack(6);
                // Each item's editors follow the item's own keys in ordinal order, leaving out
                // `at` and keys ending in "At"; rows can differ in shape.
                foreach (string name in obj.Select(p => p.Key).Where(k => !k.EndsWith("At", StringComparison.Ordinal) && k != "at").OrderBy(k => k, StringComparer.Ordinal))
                {
                    FrameworkElement control;
                    // Bool values become checkboxes that commit at once, with the key capitalised
                    // as the caption.
                    if (obj[name] is JsonValue vv && vv.TryGetValue(out bool flag))
                    {
                        var check = new CheckBox { Content = char.ToUpperInvariant(name[0]) + name[1..], IsChecked = flag, FontSize = 11, MinWidth = 0 };
                        check.Click += (_, _) => { var o = Item(key, index); if (o != null) { o[name] = check.IsChecked == true; Changed(true); } };
                        control = check;
                    }
                    else if (obj[name] is JsonValue nv && nv.TryGetValue(out double dv))
                    {
                        // Number values show through `Format` and parse with the invariant
                        // culture; text that does not parse is ignored.
                        control = LibraryParts.InputField(inner, () => Format(Item(key, index)?[name]?.GetValue<double>() ?? 0), x =>
                        {
                            if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                            {
                                var o = Item(key, index); if (o != null) { o[name] = n; Changed(); }
                            }
                        }, "", false);
                        control.Width = 72;
                    }
                    else
                    {
                        // Other values are edited as text, with the key passed where the other
                        // fields pass an empty string.
                        control = LibraryParts.InputField(inner, () => Item(key, index)?[name]?.GetValue<string>() ?? "", x =>
                        {
                            var o = Item(key, index); if (o != null) { o[name] = x; Changed(); }
                        }, name, false);
                        control.MinWidth = 60;
                    }
                    row.Children.Add(control);
                }
                host.Children.Add(Removable(new ScrollViewer
                {
                    Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled, HorizontalScrollMode = ScrollMode.Auto,
                }, () => { ((JsonArray)data[key]!).RemoveAt(index); Structure(); }));
            }
            // Add a copy of the last row's *shape* with fresh empties — the user retypes.
            host.Children.Add(AddRow(AddTitle(key), () =>
            {
                // The new item copies the last item's keys, blanks its strings, and deep-clones
                // its other values, hidden keys included. Example: {"text":"Hi","on":true,"n":2}
                // gives {"text":"","on":true,"n":2}. If the list is empty it adds an empty object.
                var last = (JsonObject?)((JsonArray)data[key]!).LastOrDefault();
                var copy = new JsonObject();
                if (last != null) foreach (var (name, v) in last) copy[name] = v is JsonValue jv && jv.TryGetValue(out string _) ? "" : v?.DeepClone();
                ((JsonArray)data[key]!).Add(copy);
                Structure();
            }));
            return host;
        });
    }

    /// <summary>
    /// Reads the array from `data` on each call, so a handler finds the item at its index now;
    /// returns null if that index is past the end or is not an object.
    /// </summary>
    private JsonObject? Item(string key, int index) => (data[key] as JsonArray)?.ElementAtOrDefault(index) as JsonObject;

    /// <summary>A structural edit re-renders without waiting for idle, it rebuilds fields.</summary>
    private void Structure() { version++; Changed(true); b.Refresh(); }

    /// <summary>
    /// Label for a list's add button, taken from the list's key; unknown keys just read "Add".
    /// </summary>
    private static string AddTitle(string key) => key switch
    {
        "steps" => "Add step", "words" => "Add word", "lines" => "Add line", "items" => "Add item", "rows" => "Add row", _ => "Add",
    };

    /// <summary>A row control with its remove button at the end.</summary>
    internal static UIElement Removable(UIElement content, Action remove)
    {
        var minus = UI.Icon("minus.circle.fill", 15, Tokens.TertiaryText);
        var button = new Border { Width = 24, Height = 24, Background = Tokens.Clear, Child = minus, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(button, "Remove");
        Motion.Hover(button, () => minus.Foreground = Tokens.Primary, () => minus.Foreground = Tokens.TertiaryText);
        button.Tapped += (_, _) => remove();
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(content);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    /// <summary>
    /// Left-aligned accent button with a plus icon and the given title; tapping it runs `add`.
    /// </summary>
    internal static UIElement AddRow(string title, Action add)
    {
        var plus = UI.Icon("plus.circle.fill", 13, Tokens.AccentBrush);
        var label = UI.Text(title, 11.5, UI.Medium, Tokens.AccentText);
        var button = new Border { Padding = new Thickness(2, 4, 8, 4), Background = Tokens.Clear, HorizontalAlignment = HorizontalAlignment.Left, Child = UI.HStack(6, plus, label) };
        Motion.Pressable(button, 0.96);
        button.Tapped += (_, _) => add();
        return button;
    }

    /// <summary>
    /// An empty or missing value shows the fallback colour, while `data` itself keeps the empty
    /// string.
    /// </summary>
    private UIElement Colour(string key, string fallback) => new ColorWell(b,
        () => data[key]?.GetValue<string>() is { Length: > 0 } c ? c : fallback,
        hex => { data[key] = hex; Changed(true); });

    /// <summary>A colour swatch with its reset: back to the brand accent for `accent`, back to
    /// white for `color`.</summary>
    private UIElement ColourRow(string key)
    {
        // White is the default for `color`, and the brand accent is the default for `accent`.
        string fallback = key == "color" ? "#FFFFFF" : model.Brand.Accent;
        var swatch = Colour(key, fallback);
        var back = new Border { Padding = new Thickness(4), Background = Tokens.Clear, Child = UI.Icon("arrow.counterclockwise", 10, Tokens.SecondaryText) };
        ToolTipService.SetToolTip(back, key == "accent" ? "Back to the brand colour" : "Back to white");
        // The reset writes "" for `accent`, meaning follow the brand, and "#FFFFFF" for `color`.
        // It commits at once and refreshes so the swatch and indicators update.
        back.Tapped += (_, _) => { data[key] = key == "accent" ? "" : "#FFFFFF"; Changed(true); b.Refresh(); };
        var tag = UI.Text("Brand", 10, UI.Medium, Tokens.SecondaryText);
        b.Add(() =>
        {
            string c = data[key]?.GetValue<string>() ?? "";
            // `accent` counts as overridden when it is non-empty. `color` counts as overridden
            // when it is non-empty and not white in any letter case, so "#ffffff" hides the reset.
            bool overridden = key == "accent" ? c.Length > 0 : c.Length > 0 && !c.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase);
            // The reset is hidden with opacity and hit testing rather than collapsed, so the row
            // keeps its width.
            back.Opacity = overridden ? 1 : 0;
            back.IsHitTestVisible = overridden;
            // The "Brand" tag shows only for an empty `accent`, which is when the brand colour
            // applies.
            tag.Visibility = key == "accent" && c.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        });
        return UI.PropertyRow(key == "color" ? "Text" : "Highlight", UI.HStack(8, swatch, tag, back), 70);
    }

    // ---- Pickers ----------------------------------------------------------------------------

    private string[] Options(string key) => key switch
    {
        "kind" => new[] { "bar", "line", "circle", "underline", "arrow" },
        "look" => TextLook.All.Select(l => l.Id).ToArray(),
        "ground" => screenId == "titles" ? TitleStyle.Grounds.Select(g => g.Item1).ToArray() : new[] { "scrim", "card", "none" },
        "size" => new[] { "s", "m", "l" },
        _ when screenId == "type" => TypeAnimations,
        _ => new[] { "push", "whip", "zoom", "morph", "device", "wipe", "blur" },
    };

    private static readonly string[] TypeAnimations =
    {
        "rise", "apple", "build", "slam", "cascade", "flip", "smear", "track", "typewriter", "highlight", "underline", "pill", "box", "bloom", "outline", "glass", "stack", "sweep", "swap", "words",
    };

    /// <summary>
    /// Display names for picker values. Unknown look ids and Titles grounds fall back to the raw
    /// id, and the default arm capitalises the first letter.
    /// </summary>
    private string OptionName(string key, string o) => key switch
    {
        "look" => TextLook.All.FirstOrDefault(l => l.Id == o)?.Name ?? o,
        "ground" when screenId == "titles" => TitleStyle.Grounds.FirstOrDefault(g => g.Item1 == o).Item2 ?? o,
        "size" => o switch { "s" => "Small", "m" => "Medium", "l" => "Large", _ => o },
        _ => char.ToUpperInvariant(o[0]) + o[1..],
    };

    /// <summary>Sets a picker's value; a title style also fills in the fields it prescribes
    /// that the clip does not have yet.</summary>
    private void Choose(string key, string value)
    {
        // Choosing a title style never overwrites a key the clip already has; it only adds the
        // style's keys that are absent or null. Example: prescribed {"ground":"card","y":0.8}
        // against data with ground "scrim" keeps "scrim" and adds y 0.8.
        data[key] = value;
        if (screenId == "titles" && key == "style")
        {
            var picked = TitleStyle.Find(value);
            // A parsed value already belongs to `prescribed`, and a JSON node may have only one
            // parent, so each one is cloned before it goes into `data`.
            if (picked != null && JsonNode.Parse(picked.Data) is JsonObject prescribed)
                foreach (var (name, v) in prescribed)
                    if (data[name] == null) data[name] = v?.DeepClone();
        }
        // The commit is immediate and the refresh updates every picker label, since the chosen
        // style may have filled in other fields.
        Changed(true);
        b.Refresh();
    }

    private UIElement Menu(string key)
    {
        var label = UI.Text("", 12.5, UI.Semibold);
        var button = new Border
        {
            Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8), Background = Tokens.Field,
            Child = UI.Row(label, UI.Icon("chevron.down", 8, Tokens.SecondaryText), 8),
        };
        Motion.Hover(button, () => button.Background = Tokens.PrimaryAt(0.08), () => button.Background = Tokens.Field);
        Motion.Pressable(button, 0.96);
        button.Tapped += (_, _) =>
        {
            // The flyout is built on each tap, so its items always match `Options` for the current
            // screen.
            var flyout = new MenuFlyout();
            foreach (string option in Options(key))
            {
                var item = new MenuFlyoutItem { Text = OptionName(key, option) };
                item.Click += (_, _) => Choose(key, option);
                flyout.Items.Add(item);
            }
            flyout.ShowAt(button);
        };
        // The label follows `data` on every refresh. A missing value gives "", which goes through
        // the default `OptionName` arm.
        b.Add(() => label.Text = OptionName(key, data[key]?.GetValue<string>() ?? ""));
        return button;
    }

    /// <summary>The Titles screen's style as a picker: the current style's still, name and group,
    /// then "Change" — tapping opens a flyout of the library's stills by group.</summary>
    private UIElement TitlePicker()
    {
        // The still decodes at 128 px, twice the 64 px width shown.
        var still = new Image { Stretch = Stretch.UniformToFill, Width = 64, Height = 36 };
        var swatch = new Border
        {
            Width = 64, Height = 36, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Tokens.Hex(0x1C1C1C, 1)),
            Child = still,
        };
        var name = UI.Text("", 12.5, UI.Semibold);
        var group = UI.Text("", 10.5, color: Tokens.SecondaryText);
        var change = UI.Text("Change", 11, UI.Medium, Tokens.SecondaryText);

        var card = new Grid { ColumnSpacing = 10, Padding = new Thickness(6, 6, 12, 6), CornerRadius = new CornerRadius(10), Background = Tokens.Field };
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.Children.Add(swatch);
        var labels = UI.VStack(2, name, group);
        labels.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(labels, 1);
        card.Children.Add(labels);
        change.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(change, 2);
        card.Children.Add(change);
        Motion.Hover(card, () => { card.Background = Tokens.PrimaryAt(0.08); change.Foreground = Tokens.AccentText; }, () => { card.Background = Tokens.Field; change.Foreground = Tokens.SecondaryText; });
        Motion.Pressable(card, 0.96);

        b.Add(() =>
        {
            // On each refresh the card shows the current style's name and group, or the raw id
            // with no group if `TitleStyle` does not know it. Its still comes from
            // Assets/titles/<id>.png and is left empty when that file is absent.
            string current = data["style"]?.GetValue<string>() ?? "";
            var style = TitleStyle.Find(current);
            name.Text = style?.Name ?? current;
            group.Text = style?.Group ?? "";
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "titles", current + ".png");
            still.Source = File.Exists(path) ? new BitmapImage(new Uri(path)) { DecodePixelWidth = 128 } : null;
        });

        card.Tapped += (_, _) =>
        {
            // Lists every group in `TitleStyle.Groups` order with a heading and a two-column grid
            // of tiles. A pick hides the flyout before applying the choice.
            var stack = UI.VStack(10);
            var flyout = new Flyout { Placement = FlyoutPlacementMode.LeftEdgeAlignedTop };
            foreach (string g in TitleStyle.Groups)
            {
                var heading = UI.Text(g, 11, UI.Semibold, Tokens.SecondaryText);
                heading.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(heading);
                stack.Children.Add(UI.Columns(2, 10, TitleStyle.All.Where(s => s.Group == g).Select(s => PickTile(s, () =>
                {
                    flyout.Hide();
                    Choose("style", s.Id);
                }))));
            }
            flyout.Content = new ScrollViewer { Content = stack, Width = 340, Height = 460, Padding = new Thickness(2, 0, 14, 0) };
            flyout.ShowAt(card);
        };
        return card;
    }

    private UIElement PickTile(TitleStyle s, Action pick)
    {
        // Selection is worked out when the tile is built; because the flyout is rebuilt on each
        // open, it reflects the style current at that moment.
        bool selected = (data["style"]?.GetValue<string>() ?? "") == s.Id;
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "titles", s.Id + ".png");
        var frame = new Grid
        {
            CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Tokens.Hex(0x1C1C1C, 1)),
            BorderThickness = new Thickness(selected ? 2 : 1), BorderBrush = selected ? Tokens.AccentBrush : Tokens.PrimaryAt(0.06),
        };
        // Keeps the frame 16:9 as its width changes: 160 wide gives 90 high.
        frame.SizeChanged += (_, e) => frame.Height = e.NewSize.Width * 9.0 / 16.0;
        if (File.Exists(path)) frame.Children.Add(new Image { Stretch = Stretch.UniformToFill, Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 320 } });
        var tile = UI.VStack(6, frame, UI.Text(s.Name, 11, selected ? UI.Semibold : UI.Medium, selected ? Tokens.Primary : Tokens.SecondaryText));
        tile.Background = Tokens.Clear;
        // Hover changes the border only on unselected tiles, so the selected tile keeps its accent
        // border.
        Motion.Hover(tile, () => { if (!selected) frame.BorderBrush = Tokens.PrimaryAt(0.30); }, () => { if (!selected) frame.BorderBrush = Tokens.PrimaryAt(0.06); });
        Motion.Pressable(tile, 0.96);
        tile.Tapped += (_, _) => pick();
        return tile;
    }
}
