// Part of the text-screen host: the input lines (tap, type, touch, pick, toggle, date, time, back, wait),
// performed on the main thread against the screen as it is at that moment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.Views;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FensaRex.AndroidHost
{
    public sealed partial class TextScreen
    {
        private void Perform(string line)
        {
            var match = Regex.Match(line, @"^(\S*)\s*(.*)$");
            var command = match.Groups[1].Value;
            var rest = match.Groups[2].Value;
            switch (command)
            {
                case "":
                case "wait":
                    return;
                case "tap":
                    Tap(rest);
                    return;
                case "type":
                    WithElement(line, rest, new[] { "Entry", "Editor", "SearchBar" }, (target, text) => TypeInto(target, text));
                    return;
                case "touch":
                    WithElement(line, rest, new[] { "Entry" }, (target, text) => TouchEndIcon(target));
                    return;
                case "pick":
                    WithElement(line, rest, new[] { "Picker" }, (target, text) => Pick(line, (Picker)target.Element, text));
                    return;
                case "toggle":
                    WithElement(line, rest, new[] { "Switch", "CheckBox" }, (target, text) => Toggle(target.Element));
                    return;
                case "date":
                    WithElement(line, rest, new[] { "DatePicker" }, (target, text) =>
                    {
                        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        {
                            Console.Out.WriteLine("!! NOT A DATE (yyyy-MM-dd): " + text);
                            return;
                        }
                        var datePicker = (DatePicker)target.Element;
                        datePicker.Date = date;
                        foreach (var property in Screen.DateProperties(datePicker).Skip(1))
                        {
                            datePicker.SetValue(property, date);
                        }
                    });
                    return;
                case "time":
                    WithElement(line, rest, new[] { "TimePicker" }, (target, text) =>
                    {
                        if (!TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out var time))
                        {
                            Console.Out.WriteLine("!! NOT A TIME (HH:mm): " + text);
                            return;
                        }
                        ((TimePicker)target.Element).Time = time;
                    });
                    return;
                case "back":
                    Back();
                    return;
                default:
                    Console.Out.WriteLine("!! UNKNOWN INPUT: " + line);
                    return;
            }
        }

        /// <summary>tap TEXT [#n]: the n-th button, tappable element, row or toolbar item showing
        /// TEXT; else the n-th input element named TEXT (focused, then left); else the row or
        /// tappable element around the n-th label showing TEXT.</summary>
        private void Tap(string rest)
        {
            var (text, n) = SplitIndex(rest);
            var lines = Screen.Capture().Lines;
            var candidates = Matching(lines.Where(l => l.Tap != null), l => l.Text, text)
                .Select(l => l.Element is VisualElement visual && !visual.IsEnabled
                    ? () => Console.Out.WriteLine($"!! DISABLED: {l}")
                    : l.Tap)
                .ToList();
            if (candidates.Count == 0)
            {
                var inputs = new[] { "Entry", "Editor", "SearchBar", "Picker", "DatePicker", "TimePicker" };
                candidates = Matching(lines.Where(l => inputs.Contains(l.Kind) && l.Element is VisualElement), l => l.Name, text)
                    .Select(l => (Action)(() => FocusAndLeave((VisualElement)l.Element))).ToList();
            }
            if (candidates.Count == 0)
            {
                candidates = Matching(lines.Where(l => l.OwnerTap != null), l => l.Text, text).Select(l => l.OwnerTap).ToList();
            }
            if (n < 1 || n > candidates.Count)
            {
                Console.Out.WriteLine($"!! NOTHING TO TAP: {rest}");
                return;
            }
            candidates[n - 1]();
        }

        private static List<ScreenLine> Matching(IEnumerable<ScreenLine> lines, Func<ScreenLine, string> textOf, string text)
        {
            var list = lines.ToList();
            var exact = list.Where(l => textOf(l) == text).ToList();
            return exact.Count > 0 ? exact : list.Where(l => string.Equals(textOf(l)?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static (string text, int n) SplitIndex(string rest)
        {
            var indexed = Regex.Match(rest, @"^(.*?)\s+#(\d+)$");
            return indexed.Success ? (indexed.Groups[1].Value, int.Parse(indexed.Groups[2].Value)) : (rest, 1);
        }

        /// <summary>"NAME [#n] TEXT": finds the element of one of the kinds whose name is the
        /// longest that starts the line, and gives the rest of the line as its text; "#n TEXT":
        /// the n-th element of those kinds on the screen.</summary>
        private static void WithElement(string line, string rest, string[] kinds, Action<ScreenLine, string> act)
        {
            var all = Screen.Capture().Lines.Where(l => kinds.Contains(l.Kind)).ToList();
            var unnamed = Regex.Match(rest, @"^#(\d+)(?:\s(.*))?$");
            if (unnamed.Success)
            {
                // "#n TEXT": the n-th element of these kinds, named or not.
                int index = int.Parse(unnamed.Groups[1].Value);
                if (index < 1 || index > all.Count)
                {
                    Console.Out.WriteLine($"!! NO #{index} {string.Join("/", kinds).ToUpperInvariant()}: {line}");
                    return;
                }
                act(all[index - 1], unnamed.Groups[2].Value);
                return;
            }
            var lines = all.Where(l => !string.IsNullOrEmpty(l.Name)).ToList();
            var name = lines.Select(l => l.Name).Distinct()
                .Where(candidate => rest == candidate || rest.StartsWith(candidate + " "))
                .OrderByDescending(candidate => candidate.Length)
                .FirstOrDefault();
            if (name == null)
            {
                name = lines.Select(l => l.Name).Distinct()
                    .Where(candidate => rest.Equals(candidate, StringComparison.OrdinalIgnoreCase) || rest.StartsWith(candidate + " ", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(candidate => candidate.Length)
                    .FirstOrDefault();
            }
            if (name == null)
            {
                Console.Out.WriteLine($"!! NO {string.Join("/", kinds).ToUpperInvariant()} NAMED AT THE START OF: {rest}");
                return;
            }
            var text = rest.Length > name.Length ? rest.Substring(name.Length + 1) : string.Empty;
            int n = 1;
            var indexed = Regex.Match(text, @"^#(\d+)(?:\s(.*))?$");
            if (indexed.Success)
            {
                n = int.Parse(indexed.Groups[1].Value);
                text = indexed.Groups[2].Value;
            }
            var targets = lines.Where(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (n < 1 || n > targets.Count)
            {
                Console.Out.WriteLine($"!! NO #{n} OF {name}: {line}");
                return;
            }
            act(targets[n - 1], text);
        }

        private static void SetFocused(VisualElement element, bool focused)
        {
            ((IVisualElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focused);
        }

        private static void FocusAndLeave(VisualElement element)
        {
            SetFocused(element, true);
            SetFocused(element, false);
        }

        /// <summary>As a user types: focus, the text, Enter (Completed for an entry), leave.</summary>
        private static void TypeInto(ScreenLine target, string text)
        {
            switch (target.Element)
            {
                case Entry entry:
                    SetFocused(entry, true);
                    entry.Text = text;
                    entry.SendCompleted();
                    SetFocused(entry, false);
                    break;
                case Editor editor:
                    SetFocused(editor, true);
                    editor.Text = text;
                    SetFocused(editor, false);
                    break;
                case SearchBar searchBar:
                    SetFocused(searchBar, true);
                    searchBar.Text = text;
                    SetFocused(searchBar, false);
                    break;
                case EntryCell entryCell:
                    entryCell.Text = text;
                    entryCell.SendCompleted();
                    break;
            }
        }

        /// <summary>A finger lifted at the right edge of an entry's control, where an effect's end icon is.</summary>
        private static void TouchEndIcon(ScreenLine target)
        {
            var control = target.Element is Entry entry ? EntryControl.Of(entry) : null;
            if (control == null)
            {
                Console.Out.WriteLine($"!! NO ICON TO TOUCH: {target}");
                return;
            }
            // Android's MotionEvent has no public constructor and is normally made with
            // MotionEvent.Obtain; here one event is built by hand, with only an up action and an X
            // at the control's width, and no down event is sent before it.
            control.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Up, X = control.Width });
        }

        private static void Pick(string line, Picker picker, string item)
        {
            var index = picker.Items.IndexOf(item);
            if (index < 0)
            {
                index = picker.Items.ToList().FindIndex(i => string.Equals(i?.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (index < 0)
            {
                Console.Out.WriteLine($"!! NO ITEM \"{item}\" IN THE PICKER (items: {string.Join(", ", picker.Items)})");
                return;
            }
            picker.SelectedIndex = index;
        }

        private static void Toggle(object element)
        {
            switch (element)
            {
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case SwitchCell switchCell:
                    switchCell.On = !switchCell.On;
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                case BindableObject custom:
                    var property = (BindableProperty)custom.GetType().GetField("IsCheckedProperty", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
                    custom.SetValue(property, !(bool)custom.GetValue(property));
                    break;
            }
        }

        /// <summary>The hardware back button: the top popup, else the top modal, else the main page
        /// handles it; a popup or modal that does not is popped; the main page at its root ends the app.</summary>
        private void Back()
        {
            var popup = Renderer.TopPopup;
            if (popup != null)
            {
                var method = popup.GetType().GetMethod("OnBackButtonPressed", BindingFlags.Instance | BindingFlags.NonPublic);
                bool overridden = method != null && typeof(PopupPage).IsAssignableFrom(method.DeclaringType);
                if (!(overridden && popup.SendBackButtonPressed()))
                {
                    PopupNavigation.PopAsync();
                }
                return;
            }
            var app = Xamarin.Forms.Application.Current;
            var root = Renderer.RootPage;
            if (root == null)
            {
                return;
            }
            if (root.SendBackButtonPressed())
            {
                return;
            }
            if (root != app.MainPage)
            {
                app.MainPage.Navigation.PopModalAsync();
            }
            else if (root is NavigationPage navigation && navigation.StackDepth > 1)
            {
                navigation.PopAsync();
            }
            else
            {
                activity.Finish();
            }
        }
    }
}
