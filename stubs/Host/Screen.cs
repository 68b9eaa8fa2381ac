/*
 * Stand-in for the Android renderers' view of a page: lists what a page shows (toolbar items,
 * labels, buttons, text fields, switches, pickers, list items) as numbered entries, realising list
 * items from their templates since no renderer does it, and performs taps on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public sealed class ScreenEntry
    {
        public string Kind;
        public List<string> Texts = new List<string>();
        public Element Element;
        /// <summary>The view inside an item whose tap recognizer the item's tap fires.</summary>
        public View TapSource;
        public int Depth;
        /// <summary>What a tap does; null when the entry cannot be tapped.</summary>
        public Action Tap;
        public string Text => string.Join(" | ", Texts);
        public override string ToString() => new string(' ', Depth * 2) + $"[{Kind}] {Text}";
    }

    public static class Screen
    {
        /// <summary>Item views realised for each CollectionView, kept so that taps reach the same views.</summary>
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Realised = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        public static List<ScreenEntry> Entries(Page page)
        {
            var list = new List<ScreenEntry>();
            if (page == null)
                return list;
            foreach (var t in page.ToolbarItems)
                list.Add(new ScreenEntry { Kind = "toolbar", Texts = { Clean(t.Text) }, Element = t, Tap = ((IMenuItemController)t).Activate });
            Walk(page, list, 0);
            return list;
        }

        /// <summary>Private-use glyphs (icon fonts) are shown as [icon CODE].</summary>
        public static string Clean(string s)
        {
            if (s == null)
                return "";
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int cp = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i++) : s[i];
                if ((cp >= 0xE000 && cp <= 0xF8FF) || cp >= 0xF0000)
                    sb.Append($"[icon {cp:X}]");
                else
                    sb.Append(char.ConvertFromUtf32(cp));
            }
            return sb.ToString().Replace("\r", "").Replace("\n", " ");
        }

        static void Walk(Element e, List<ScreenEntry> list, int depth)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                return;
            switch (e)
            {
                case Label l:
                    var text = l.FormattedText != null ? l.FormattedText.ToString() : l.Text;
                    if (!string.IsNullOrEmpty(text))
                        list.Add(new ScreenEntry { Kind = "label", Texts = { Clean(text) }, Element = l, Depth = depth });
                    return;
                case Button b:
                    list.Add(new ScreenEntry { Kind = b.IsEnabled ? "button" : "button, disabled", Texts = { Clean(b.Text) }, Element = b, Depth = depth, Tap = () => { if (b.IsEnabled) ((IButtonController)b).SendClicked(); } });
                    return;
                case SearchBar sb:
                    list.Add(Field("search bar", sb.Text, sb.Placeholder, sb, depth));
                    return;
                case Entry en:
                    list.Add(Field("entry", en.Text, en.Placeholder, en, depth));
                    return;
                case Editor ed:
                    list.Add(Field("editor", ed.Text, ed.Placeholder, ed, depth));
                    return;
                case Switch sw:
                    list.Add(new ScreenEntry { Kind = "switch", Texts = { sw.IsToggled ? "on" : "off" }, Element = sw, Depth = depth, Tap = () => sw.IsToggled = !sw.IsToggled });
                    return;
                case CheckBox cb:
                    list.Add(new ScreenEntry { Kind = "checkbox", Texts = { cb.IsChecked ? "checked" : "unchecked" }, Element = cb, Depth = depth, Tap = () => cb.IsChecked = !cb.IsChecked });
                    return;
                case Picker p:
                    var chosen = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(none)";
                    // A picker entry gets no Tap, so a choice cannot be made through it, unlike
                    // the Android renderer, which opens a selection dialog when tapped.
                    list.Add(new ScreenEntry { Kind = "picker", Texts = { (string.IsNullOrEmpty(p.Title) ? "" : p.Title + ": ") + chosen + "   choices: " + string.Join(" / ", p.Items) }, Element = p, Depth = depth });
                    return;
                case WebView w:
                    // Only a URL source is shown, and an HTML source gives an empty text. The page
                    // itself is never loaded, unlike the Android web view.
                    list.Add(new ScreenEntry { Kind = "web view", Texts = { (w.Source as UrlWebViewSource)?.Url ?? "" }, Element = w, Depth = depth });
                    return;
                case ListView lv:
                    WalkListView(lv, list, depth);
                    return;
                case ItemsView iv:
                    WalkItemsView(iv, list, depth);
                    return;
            }
            if (e is Layout<View> layout && BindableLayout.GetItemsSource(layout) is IEnumerable src && src.Cast<object>().Any())
            {
                foreach (var child in layout.Children)
                    Item(child, list, depth, null);
                return;
            }
            if (e is View v && Tapper(v) is Action tap && !(e is Page))
            {
                var entry = new ScreenEntry { Kind = "tappable", Element = v, Depth = depth, Tap = tap };
                list.Add(entry);
                Inner(v, entry, list, depth + 1);
                return;
            }
            foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                Walk(child, list, depth);
        }

        static ScreenEntry Field(string kind, string text, string placeholder, Element e, int depth) =>
            new ScreenEntry { Kind = kind, Texts = { string.IsNullOrEmpty(text) ? $"({placeholder})" : Clean(text) }, Element = e, Depth = depth };

        /// <summary>A list item: one entry with the item's label texts, then its own controls below it.</summary>
        static void Item(View view, List<ScreenEntry> list, int depth, Action fallbackTap)
        {
            if (view == null || !view.IsVisible)
                return;
            var source = FirstTappable(view);
            var entry = new ScreenEntry { Kind = "item", Element = view, Depth = depth, TapSource = source, Tap = source != null ? Tapper(source) : fallbackTap };
            list.Add(entry);
            Inner(view, entry, list, depth + 1, true);
        }

        /// <summary>Label texts inside go to the entry; the interactive controls inside get entries of their own.</summary>
        static void Inner(View view, ScreenEntry owner, List<ScreenEntry> list, int depth, bool withRoot = false)
        {
            var inner = new List<ScreenEntry>();
            foreach (var child in withRoot ? new List<Element> { view } : ((IElementController)view).LogicalChildren.ToList())
                Walk(child, inner, depth);
            foreach (var x in inner)
            {
                if (x.Kind == "label" || (x.Kind == "tappable" && x.Element == owner.TapSource))
                    owner.Texts.AddRange(x.Texts);
                else
                    list.Add(x);
            }
        }

        static Action Tapper(View v)
        {
            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps.Count == 0)
                return null;
            return () => taps.ForEach(t => t.SendTapped(v));
        }

        static View FirstTappable(Element e)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                return null;
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                return v;
            return ((IElementController)e).LogicalChildren.Select(FirstTappable).FirstOrDefault(x => x != null);
        }

        static void WalkListView(ListView lv, List<ScreenEntry> list, int depth)
        {
            var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                int index = i;
                Action tap = () => ((IListViewController)lv).NotifyRowTapped(index, cell);
                switch (cell)
                {
                    case ViewCell vc:
                        var entry = new ScreenEntry { Kind = "item", Element = vc.View, Depth = depth, Tap = tap };
                        list.Add(entry);
                        if (vc.View != null)
                            Inner(vc.View, entry, list, depth + 1, true);
                        break;
                    case TextCell tc:
                        list.Add(new ScreenEntry { Kind = "item", Texts = { Clean(tc.Text), Clean(tc.Detail) }, Depth = depth, Tap = tap });
                        break;
                    case SwitchCell sc:
                        list.Add(new ScreenEntry { Kind = "switch", Texts = { Clean(sc.Text) + ": " + (sc.On ? "on" : "off") }, Depth = depth, Tap = () => sc.On = !sc.On });
                        break;
                    default:
                        list.Add(new ScreenEntry { Kind = "item", Texts = { Clean(cell.BindingContext?.ToString()) }, Depth = depth, Tap = tap });
                        break;
                }
                list[list.Count - 1].Texts.RemoveAll(string.IsNullOrEmpty);
            }
        }

        /// <summary>
        /// Every item of ItemsSource is realised here at once, unlike the Android CollectionView
        /// renderer, which creates item views only as they scroll into view. Views are kept by
        /// item, so an item that stays in the source keeps its view between calls, while views of
        /// removed items are dropped.
        /// </summary>
        static void WalkItemsView(ItemsView iv, List<ScreenEntry> list, int depth)
        {
            var items = iv.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var views = Realised.GetOrCreateValue(iv);
            foreach (var gone in views.Keys.Where(k => !items.Contains(k)).ToList())
                views.Remove(gone);
            if (items.Count == 0)
            {
                if (iv.EmptyView is View ev)
                {
                    // The empty view is attached to the collection only when it has no parent yet,
                    // so bindings inherited from the collection reach it.
                    if (ev.Parent == null)
                        ev.Parent = iv;
                    Walk(ev, list, depth);
                }
                else if (iv.EmptyView != null)
                    list.Add(new ScreenEntry { Kind = "label", Texts = { Clean(iv.EmptyView.ToString()) }, Depth = depth });
                return;
            }
            foreach (var item in items)
            {
                if (!views.TryGetValue(item, out var view))
                    views[item] = view = Realise(iv, item);
                Action select = null;
                if (iv is SelectableItemsView s && s.SelectionMode != SelectionMode.None)
                    select = () =>
                    {
                        if (s.SelectionMode == SelectionMode.Single)
                            s.SelectedItem = item;
                        else
                            s.SelectedItems.Add(item);
                    };
                Item(view, list, depth, select);
            }
        }

        static View Realise(ItemsView iv, object item)
        {
            var template = iv.ItemTemplate;
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, iv);
            var content = template?.CreateContent();
            // Without a template, or when the template gives neither a View nor a ViewCell, the
            // item is shown as a Label of its ToString text.
            var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            view.Parent = iv;
            view.BindingContext = item;
            return view;
        }
    }
}
