// Part of the text-screen host (stand-in for what the Android renderers draw): the page on top
// as text, one line per visible element in tree order, list items built from their templates.
// Each line keeps the element it shows, so input lines can act on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Android.Text.Method;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FensaRex.AndroidHost
{
    internal sealed class ScreenLine
    {
        public string Kind;
        public string Name;
        public string Text;
        public object Element;
        public Action Tap;
        /// <summary>The nearest tappable element or row this line is inside.</summary>
        public Action OwnerTap;

        public override string ToString()
            => Name == null ? $"[{Kind}] {Text}" : $"[{Kind}{(Name.Length > 0 ? " " + Name : string.Empty)}] {Text}";
    }

    internal sealed class Screen
    {
        private static readonly ConditionalWeakTable<object, List<KeyValuePair<object, object>>> ItemCache
            = new ConditionalWeakTable<object, List<KeyValuePair<object, object>>>();

        private static readonly MethodInfo GetContextMethod = typeof(BindableObject).GetMethod("GetContext", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo NameOfMethod = typeof(NameScope).GetMethod("NameOf", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo GetGroupMethod = typeof(TemplatedItemsList<ItemsView<Cell>, Cell>).GetMethod("GetGroup", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

        private readonly HashSet<object> visited = new HashSet<object>();
        private readonly List<Action> ownerTaps = new List<Action>();

        public Page Page { get; private set; }

        public string Header { get; private set; }

        public List<ScreenLine> Lines { get; } = new List<ScreenLine>();

        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append(Header).Append('\n');
            foreach (var line in Lines)
            {
                text.Append(line).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>Call on the main thread.</summary>
        public static Screen Capture()
        {
            var screen = new Screen();
            Page page = Renderer.TopPopup;
            var owners = new List<Page>();
            if (page == null)
            {
                // The page the navigation shows: below navigation/flyout containers, above a carousel's or tabs' own pages.
                var chain = Renderer.Chain(Renderer.RootPage);
                page = chain.FirstOrDefault(p => !(p is NavigationPage) && !(p is FlyoutPage)) ?? chain.LastOrDefault();
                owners.AddRange(chain.TakeWhile(p => p != page));
            }
            screen.Page = page;
            if (page == null)
            {
                screen.Header = "== (no page) ==";
                return screen;
            }
            screen.Header = $"== {page.GetType().Name} \"{page.Title}\" ==";
            var shown = page;
            // Android shows a tab strip with every child's title; this screen shows only the
            // current child's content, and the tabbed or carousel pages are kept as owners only
            // for their toolbar items.
            while (shown is MultiPage<Page> || shown is CarouselPage || shown is TabbedPage)
            {
                var current = Renderer.CurrentOf(shown);
                if (current == null)
                {
                    break;
                }
                owners.Add(shown);
                shown = current;
            }
            foreach (var owner in owners.Append(shown).Distinct().Reverse())
            {
                foreach (var item in owner.ToolbarItems)
                {
                    var toolbarItem = item;
                    screen.Lines.Add(new ScreenLine
                    {
                        Kind = "Toolbar",
                        Text = string.IsNullOrEmpty(item.Text) ? FileName(item.IconImageSource) : item.Text,
                        Element = item,
                        Tap = () => ((IMenuItemController)toolbarItem).Activate(),
                    });
                }
            }
            screen.Walk(shown);
            return screen;
        }

        private void Add(string kind, string name, string text, object element, Action tap = null)
        {
            Lines.Add(new ScreenLine
            {
                Kind = kind,
                Name = name,
                Text = text ?? string.Empty,
                Element = element,
                Tap = tap,
                OwnerTap = ownerTaps.LastOrDefault(),
            });
        }

        private void Walk(Element element)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible) || !visited.Add(element))
            {
                return;
            }
            var view = element as View;
            // Only recognizers needing a single tap get a line; a TapGestureRecognizer with
            // NumberOfTapsRequired 2, which Android renderers do fire, can't be triggered from
            // this screen.
            var taps = view?.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList();
            Action tap = null;
            if (taps != null && taps.Count > 0)
            {
                tap = () => taps.ForEach(t => t.SendTapped(view));
                Add("Tap", null, TapText(view), view, tap);
                ownerTaps.Add(tap);
            }
            try
            {
                if (!WalkElement(element))
                {
                    foreach (var child in element.LogicalChildren.ToList())
                    {
                        Walk(child);
                    }
                }
            }
            finally
            {
                if (tap != null)
                {
                    ownerTaps.RemoveAt(ownerTaps.Count - 1);
                }
            }
        }

        /// <summary>Adds the element's own line(s); true when its children are done too.</summary>
        private bool WalkElement(Element element)
        {
            switch (element)
            {
                case Label label:
                    var text = LabelText(label);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        Add("Label", null, text, label);
                    }
                    return true;
                case Entry entry:
                    // With effects, the control they configure decides whether the text is masked.
                    var control = EntryControl.Of(entry);
                    var masked = control != null ? control.TransformationMethod is PasswordTransformationMethod : entry.IsPassword;
                    Add("Entry", NameOf(entry, entry.Placeholder, Entry.TextProperty), masked ? new string('*', entry.Text?.Length ?? 0) : entry.Text, entry);
                    return true;
                case Editor editor:
                    Add("Editor", NameOf(editor, editor.Placeholder, Editor.TextProperty), editor.Text, editor);
                    return true;
                case SearchBar searchBar:
                    Add("SearchBar", NameOf(searchBar, searchBar.Placeholder, SearchBar.TextProperty), searchBar.Text, searchBar);
                    return true;
                case Picker picker:
                    var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : string.Empty;
                    Add("Picker", NameOf(picker, picker.Title, Picker.SelectedItemProperty, Picker.SelectedIndexProperty), selected, picker);
                    return true;
                case DatePicker datePicker:
                    var dateProperties = DateProperties(datePicker);
                    var empty = dateProperties.Any(p => p.ReturnType == typeof(DateTime?) && datePicker.GetValue(p) == null);
                    // Always yyyy-MM-dd here, ignoring DatePicker.Format (default "d"), which the
                    // Android renderer uses for the shown date; an unset nullable date property
                    // added by a subclass shows as empty text.
                    Add("DatePicker", NameOf(datePicker, null, dateProperties.ToArray()), empty ? string.Empty : datePicker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), datePicker);
                    return true;
                case TimePicker timePicker:
                    Add("TimePicker", NameOf(timePicker, null, TimePicker.TimeProperty), FormatTime(timePicker.Time), timePicker);
                    return true;
                case Switch toggle:
                    Add("Switch", NameOf(toggle, null, Switch.IsToggledProperty), toggle.IsToggled ? "on" : "off", toggle);
                    return true;
                case CheckBox checkBox:
                    Add("CheckBox", NameOf(checkBox, null, CheckBox.IsCheckedProperty), checkBox.IsChecked ? "on" : "off", checkBox);
                    return true;
                case Button button:
                    var buttonText = string.IsNullOrEmpty(button.Text) ? FileName(button.ImageSource) : button.Text;
                    Add("Button", null, buttonText, button, button.SendClicked);
                    return true;
                case ImageButton imageButton:
                    Add("Button", null, FileName(imageButton.Source), imageButton, imageButton.SendClicked);
                    return true;
                case Image image:
                    var file = FileName(image.Source);
                    if (!string.IsNullOrEmpty(file))
                    {
                        Add("Image", null, file, image);
                    }
                    return true;
                case BoxView _:
                    return true;
                case ListView listView:
                    WalkListView(listView);
                    return true;
                case ItemsView itemsView:
                    WalkItemsView(itemsView);
                    return true;
            }
            // A control of the app's own with a bindable IsChecked (its custom check box).
            var isChecked = element.GetType().GetField("IsCheckedProperty", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
            if (isChecked != null && isChecked.ReturnType == typeof(bool))
            {
                Add("CheckBox", NameOf(element, null, isChecked), (bool)element.GetValue(isChecked) ? "on" : "off", element);
            }
            return false;
        }

        /// <summary>Date and the date properties a DatePicker subclass adds (a nullable date).</summary>
        public static List<BindableProperty> DateProperties(DatePicker datePicker)
        {
            var properties = new List<BindableProperty> { DatePicker.DateProperty };
            properties.AddRange(datePicker.GetType().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.DeclaringType != typeof(DatePicker) && typeof(DatePicker).IsAssignableFrom(f.DeclaringType))
                .Select(f => f.GetValue(null) as BindableProperty)
                .Where(p => p != null && (p.ReturnType == typeof(DateTime) || p.ReturnType == typeof(DateTime?))));
            return properties;
        }

        private void WalkCell(Cell cell)
        {
            switch (cell)
            {
                case ViewCell viewCell:
                    Walk(viewCell.View);
                    break;
                case TextCell textCell:
                    if (!string.IsNullOrWhiteSpace(textCell.Text))
                    {
                        Add("Label", null, textCell.Text, textCell);
                    }
                    if (!string.IsNullOrWhiteSpace(textCell.Detail))
                    {
                        Add("Label", null, textCell.Detail, textCell);
                    }
                    break;
                case SwitchCell switchCell:
                    Add("Switch", switchCell.Text ?? string.Empty, switchCell.On ? "on" : "off", switchCell);
                    break;
                case EntryCell entryCell:
                    Add("Entry", entryCell.Label ?? entryCell.Placeholder ?? string.Empty, entryCell.Text, entryCell);
                    break;
            }
        }

        private void WalkListView(ListView listView)
        {
            Walk(listView.HeaderElement);
            var templated = listView.TemplatedItems;
            // Every row's cell is created, not only the rows on screen as Android's list recycling
            // does; CachedContent keeps a cell while its item stays at the same index.
            if (listView.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count; g++)
                {
                    var group = (TemplatedItemsList<ItemsView<Cell>, Cell>)GetGroupMethod.Invoke(templated, new object[] { g });
                    if (group.HeaderContent != null)
                    {
                        WalkCell(group.HeaderContent);
                    }
                    var groupIndex = g;
                    WalkRows(listView, group, (index, cell) => listView.NotifyRowTapped(groupIndex, index, cell));
                }
            }
            else
            {
                WalkRows(listView, templated, (index, cell) => listView.NotifyRowTapped(index, cell));
            }
            Walk(listView.FooterElement);
        }

        private void WalkRows(ListView listView, TemplatedItemsList<ItemsView<Cell>, Cell> list, Action<int, Cell> tapRow)
        {
            var items = (list.ItemsSource ?? new object[0]).Cast<object>().ToList();
            var cells = CachedContent(list, items, (index, item) => list.ActivateContent(index, item));
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = (Cell)cells[i];
                if (cell is ViewCell viewCell && viewCell.View != null && !viewCell.View.IsVisible)
                {
                    continue;
                }
                var index = i;
                Action tap = () => tapRow(index, cell);
                Add("Tap", null, CellText(cell), cell, tap);
                ownerTaps.Add(tap);
                WalkCell(cell);
                ownerTaps.RemoveAt(ownerTaps.Count - 1);
            }
        }

        private void WalkItemsView(ItemsView itemsView)
        {
            var structured = itemsView as StructuredItemsView;
            WalkHeaderOrFooter(itemsView, structured?.Header, structured?.HeaderTemplate);
            var items = (itemsView.ItemsSource ?? new object[0]).Cast<object>().ToList();
            if (items.Count == 0)
            {
                WalkHeaderOrFooter(itemsView, itemsView.EmptyView, itemsView.EmptyViewTemplate);
            }
            else if (itemsView is GroupableItemsView groupable && groupable.IsGrouped)
            {
                var headers = CachedContent(groupable, items, (index, group) => Build(groupable, groupable.GroupHeaderTemplate, group));
                for (int g = 0; g < items.Count; g++)
                {
                    Walk(headers[g] as Element);
                    WalkItems(itemsView, items[g], (items[g] as IEnumerable ?? new object[0]).Cast<object>().ToList());
                }
            }
            else
            {
                WalkItems(itemsView, itemsView, items);
            }
            WalkHeaderOrFooter(itemsView, structured?.Footer, structured?.FooterTemplate);
        }

        private void WalkItems(ItemsView itemsView, object cacheKey, List<object> items)
        {
            // As with ListView here, a view is built from the template for every item, whereas
            // Android's RecyclerView builds views only for visible items and reuses them.
            var views = CachedContent(cacheKey, items, (index, item) => Build(itemsView, itemsView.ItemTemplate, item));
            var selectable = itemsView as SelectableItemsView;
            for (int i = 0; i < items.Count; i++)
            {
                if (views[i] is VisualElement visual && !visual.IsVisible)
                {
                    continue;
                }
                Action tap = null;
                if (selectable != null && selectable.SelectionMode != SelectionMode.None)
                {
                    var item = items[i];
                    tap = () => Select(selectable, item);
                    Add("Tap", null, views[i] is Element element ? TapText(element) : item?.ToString(), views[i], tap);
                    ownerTaps.Add(tap);
                }
                if (views[i] is Element content)
                {
                    Walk(content);
                }
                else
                {
                    Add("Label", null, items[i]?.ToString(), items[i]);
                }
                if (tap != null)
                {
                    ownerTaps.RemoveAt(ownerTaps.Count - 1);
                }
            }
        }

        private static void Select(SelectableItemsView view, object item)
        {
            if (view.SelectionMode == SelectionMode.Multiple)
            {
                if (view.SelectedItems.Contains(item))
                {
                    view.SelectedItems.Remove(item);
                }
                else
                {
                    view.SelectedItems.Add(item);
                }
            }
            else
            {
                view.SelectedItem = item;
            }
        }

        private void WalkHeaderOrFooter(ItemsView itemsView, object content, DataTemplate template)
        {
            if (content == null)
            {
                return;
            }
            if (content is string text && template == null)
            {
                Add("Label", null, text, itemsView);
                return;
            }
            var built = CachedContent(Tuple.Create(itemsView, template ?? (object)"view"), new List<object> { content },
                (index, item) => template != null ? Build(itemsView, template, item) : item);
            if (built[0] is Element element)
            {
                if (element.Parent == null)
                {
                    itemsView.AddLogicalChild(element);
                }
                Walk(element);
            }
        }

        /// <summary>An item's view from its template (or template selector), parented to the list.</summary>
        private static object Build(ItemsView itemsView, DataTemplate template, object item)
        {
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, itemsView);
            }
            if (template == null)
            {
                return null;
            }
            var content = template.CreateContent();
            if (content is ViewCell cell)
            {
                content = cell.View;
            }
            if (content is View view)
            {
                view.BindingContext = item;
                itemsView.AddLogicalChild(view);
            }
            return content;
        }

        /// <summary>The content made for each item, kept while the same item stays at the same place.</summary>
        private static List<object> CachedContent(object key, List<object> items, Func<int, object, object> create)
        {
            var cache = ItemCache.GetValue(key, _ => new List<KeyValuePair<object, object>>());
            var result = new List<object>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (i < cache.Count && SameItem(cache[i].Key, item))
                {
                    result.Add(cache[i].Value);
                    continue;
                }
                var made = create(i, item);
                if (i < cache.Count)
                {
                    cache[i] = new KeyValuePair<object, object>(item, made);
                }
                else
                {
                    cache.Add(new KeyValuePair<object, object>(item, made));
                }
                result.Add(made);
            }
            if (cache.Count > items.Count)
            {
                cache.RemoveRange(items.Count, cache.Count - items.Count);
            }
            return result;
        }

        private static bool SameItem(object a, object b)
            => ReferenceEquals(a, b) || (a != null && a.GetType().IsValueType && a.Equals(b)) || (a is string s && s == b as string);

        private static string CellText(Cell cell)
        {
            switch (cell)
            {
                case ViewCell viewCell: return TapText(viewCell.View);
                case TextCell textCell: return textCell.Text;
                case SwitchCell switchCell: return switchCell.Text;
                case EntryCell entryCell: return entryCell.Label;
                default: return string.Empty;
            }
        }

        /// <summary>The text of the first visible label inside, else of a button, else an image's file name.</summary>
        private static string TapText(Element element)
        {
            return FirstText(element, e => e is Label label ? LabelText(label) : null)
                ?? FirstText(element, e => e is Button button ? button.Text : null)
                ?? FirstText(element, e => e is Image image ? FileName(image.Source) : e is ImageButton imageButton ? FileName(imageButton.Source) : null)
                ?? NameOf(element, null)
                ?? string.Empty;
        }

        private static string FirstText(Element element, Func<Element, string> textOf)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
            {
                return null;
            }
            var text = textOf(element);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            return element.LogicalChildren.Select(child => FirstText(child, textOf)).FirstOrDefault(t => t != null);
        }

        private static string LabelText(Label label)
        {
            if (label.FormattedText != null && label.FormattedText.Spans.Count > 0)
            {
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            }
            return label.Text;
        }

        /// <summary>
        /// Always 24-hour hours:minutes, ignoring TimePicker.Format (default "t"), which the
        /// Android renderer applies; a Time of 1.02:05 shows as 26:05.
        /// </summary>
        private static string FormatTime(TimeSpan time) => $"{(int)time.TotalHours:00}:{time.Minutes:00}";

        public static string FileName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case null: return string.Empty;
                default: return source.GetType().Name;
            }
        }

        /// <summary>x:Name, else placeholder/title, else the binding path of the main property.</summary>
        public static string NameOf(Element element, string placeholder, params BindableProperty[] mainProperties)
        {
            for (Element scoped = element; scoped != null; scoped = scoped.Parent)
            {
                if (NameScope.GetNameScope(scoped) is NameScope scope)
                {
                    var name = NameOfMethod?.Invoke(scope, new object[] { element }) as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                    break;
                }
            }
            if (!string.IsNullOrEmpty(element.StyleId))
            {
                return element.StyleId;
            }
            if (!string.IsNullOrEmpty(placeholder))
            {
                return placeholder;
            }
            foreach (var property in mainProperties)
            {
                var path = BindingPath(element, property);
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }
            }
            return mainProperties.Length == 0 ? null : string.Empty;
        }

        private static string BindingPath(BindableObject bindable, BindableProperty property)
        {
            var context = GetContextMethod?.Invoke(bindable, new object[] { property });
            var binding = context?.GetType().GetField("Binding")?.GetValue(context);
            switch (binding)
            {
                case Binding plain:
                    return plain.Path;
                case TypedBindingBase typed:
                    var handlers = typed.GetType().GetField("_handlers", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(typed) as Array;
                    if (handlers == null)
                    {
                        return null;
                    }
                    var parts = handlers.Cast<object>()
                        .Select(h => h.GetType().GetProperty("PropertyName")?.GetValue(h) as string)
                        .Where(p => !string.IsNullOrEmpty(p));
                    return string.Join(".", parts);
                default:
                    return null;
            }
        }
    }
}
