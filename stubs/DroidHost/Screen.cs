// Stand-in for the phone's screen: a page drawn as text. Title, numbered toolbar items, then the
// page's views in order; what a finger can use gets a number, which the terminal's commands name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using StandIns;
using Xamarin.Forms;
using Element = Xamarin.Forms.Element;

namespace DroidHost
{
    public sealed class Screen
    {
        /// <summary>
        /// A list shows at most this many rows, then a count of the rest, and the rows past it
        /// can't be reached. A Xamarin.Forms ListView on the phone lets every row be scrolled into
        /// view and tapped.
        /// </summary>
        const int MaxRows = 40;

        public sealed class Item
        {
            public Action Tap;
            public Action<string> Type;
            public Cell Row;
            public ListView List;

            /// <summary>A long press: the row's context actions, offered as a dialog.</summary>
            public async void Hold()
            {
                MenuItem[] actions = Row?.ContextActions.Where(a => a.IsEnabled).ToArray() ?? new MenuItem[0];
                if (actions.Length == 0)
                {
                    Terminal.Out.WriteLine("(nothing happens on a long press here)");
                    return;
                }
                string answer = (await Terminal.Ask(string.Join("\n", new[] { "long press:" }.Concat(actions.Select((a, i) => $"  {i + 1}) {a.Text}")))))?.Trim();
                MenuItem chosen = int.TryParse(answer, out int k) && k >= 1 && k <= actions.Length ? actions[k - 1]
                    : actions.FirstOrDefault(a => string.Equals(a.Text, answer, StringComparison.OrdinalIgnoreCase));
                ((IMenuItemController)chosen)?.Activate();
            }
        }

        readonly List<Item> items = new List<Item>();
        readonly StringBuilder text = new StringBuilder();
        int indent;
        Cell row;

        public string Text => text.ToString();

        public Item Find(int number) => number >= 1 && number <= items.Count ? items[number - 1] : null;

        public Screen(Page page)
        {
            text.AppendLine().AppendLine($"==== {(string.IsNullOrEmpty(page?.Title) ? page?.GetType().Name : page.Title)} ====");
            if (page == null)
                return;
            string bar = string.Join("  ", page.ToolbarItems.ToList().Select(t =>
                $"[{Add(new Item { Tap = () => ((IMenuItemController)t).Activate() })}] {t.Text ?? FileOf(t.IconImageSource)}"));
            if (bar.Length > 0)
                Line(bar);
            Walk(page is ContentPage content ? content.Content : null);
        }

        int Add(Item item)
        {
            item.Row = row;
            items.Add(item);
            return items.Count;
        }

        void Line(string line)
        {
            foreach (string part in line.Split('\n'))
                text.Append(' ', 2 * indent).AppendLine(part.TrimEnd('\r'));
        }

        void Show(VisualElement view, string what, Action tap = null, Action<string> type = null, ListView list = null)
        {
            if (tap == null && type == null && list == null)
            {
                if (!string.IsNullOrWhiteSpace(what))
                    Line(what);
                return;
            }
            // A disabled view ignores the finger, as on the phone.
            bool off = view != null && !view.IsEnabled;
            int n = Add(off ? new Item() : new Item { Tap = tap, Type = type, List = list });
            Line($"[{n}] {what}{(off ? " (disabled)" : "")}");
        }

        void Walk(Element element)
        {
            if (element == null || element is VisualElement v && !v.IsVisible)
                return;
            var view = element as View;
            // Only the view's first TapGestureRecognizer takes a tap here, whatever its
            // NumberOfTapsRequired, and other gesture recognizers are ignored. On the phone,
            // Xamarin.Forms gives a tap to each recognizer whose tap count it matches.
            TapGestureRecognizer tapper = view?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            Action tap = tapper == null ? null : () => tapper.SendTapped(view);
            switch (element)
            {
                case Label label:
                    Show(label, label.FormattedText?.ToString() ?? label.Text, tap);
                    return;
                case Button button:
                    Show(button, $"({button.Text ?? FileOf(button.ImageSource)})", button.SendClicked);
                    return;
                case Entry entry:
                    Show(entry, $"{(string.IsNullOrEmpty(entry.Placeholder) ? "entry" : entry.Placeholder)}: [{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]", tap,
                        t => { entry.Text = t; entry.SendCompleted(); });
                    return;
                case Editor editor:
                    Show(editor, $"{(string.IsNullOrEmpty(editor.Placeholder) ? "editor" : editor.Placeholder)}: [{editor.Text}]", tap, t => { editor.Text = t; editor.SendCompleted(); });
                    return;
                case Picker picker:
                    Show(picker, $"{picker.Title}: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")}  < {string.Join(" | ", picker.Items.Select((o, i) => $"{i + 1} {o}"))} >",
                        tap, t => picker.SelectedIndex = int.TryParse(t, out int k) && k >= 1 && k <= picker.Items.Count ? k - 1
                            : picker.Items.ToList().FindIndex(o => string.Equals(o, t, StringComparison.OrdinalIgnoreCase)) is int i && i >= 0 ? i : picker.SelectedIndex);
                    return;
                case DatePicker date:
                    // The typed text goes through DateTime.Parse, which throws on text it can't
                    // read. On the phone, the date dialog only lets a valid date be picked, so no
                    // such failure arises there.
                    Show(date, $"date: {date.Date:d}", tap, t => date.Date = DateTime.Parse(t));
                    return;
                case TimePicker time:
                    Show(time, $"time: {time.Time:hh\\:mm}", tap, t => time.Time = TimeSpan.Parse(t));
                    return;
                case Switch toggle:
                    Show(toggle, $"switch: {(toggle.IsToggled ? "on" : "off")}", () => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case Slider slider:
                    Show(slider, $"slider: {slider.Value:0.###}  ({slider.Minimum}..{slider.Maximum})", tap, t => slider.Value = double.Parse(t));
                    return;
                case Image image:
                    Show(image, tap == null ? null : $"<{FileOf(image.Source)}>", tap);
                    return;
                case ActivityIndicator busy:
                    Show(busy, busy.IsRunning ? "(working…)" : null);
                    return;
                case PlotView plot:
                    // A plot becomes one summary line with no number, so it can't be touched. On
                    // the phone, OxyPlot's PlotView draws the chart and takes touch for panning
                    // and zooming.
                    Line(Summary(plot.Model));
                    return;
                case ListView list:
                    Rows(list);
                    return;
            }
            // A tappable layout: its number goes in front of its first line.
            int mark = text.Length, number = tap == null ? 0 : Add(new Item { Tap = tap });
            IEnumerable<Element> children = element is Grid grid ? grid.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn)
                : ((IElementController)element).LogicalChildren;
            foreach (Element child in children.ToList())
                Walk(child);
            if (element is StackLayout { Orientation: StackOrientation.Horizontal } && text.Length > mark)
            {
                // A row of views side by side stays on one line.
                string side = string.Join("  ", text.ToString(mark, text.Length - mark).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
                text.Length = mark;
                Line(side);
            }
            if (number == 0)
                return;
            if (text.Length == mark)
                Line("(tap)");
            while (text[mark] == ' ')
                mark++;
            text.Insert(mark, $"[{number}] ");
        }

        void Rows(ListView list)
        {
            Show(list, list.IsPullToRefreshEnabled ? $"list{(list.IsRefreshing ? " (refreshing)" : "")}: pull to refresh" : "list:",
                list: list.IsPullToRefreshEnabled ? list : null);
            indent++;
            var cells = list.TemplatedItems;
            for (int i = 0; i < Math.Min(cells.Count, MaxRows); i++)
            {
                Cell cell = cells[i];
                int index = i;
                Action tap = () => list.NotifyRowTapped(index, cell);
                row = cell;
                string hold = cell.ContextActions.Count > 0 ? "  (hold: " + string.Join(", ", cell.ContextActions.Select(a => a.Text)) + ")" : "";
                switch (cell)
                {
                    case TextCell textCell:
                        Show(list, $"{textCell.Text}{(string.IsNullOrEmpty(textCell.Detail) ? "" : "  " + textCell.Detail)}{hold}", tap);
                        break;
                    case SwitchCell switchCell:
                        Show(list, $"{switchCell.Text}: {(switchCell.On ? "on" : "off")}{hold}", () => switchCell.On = !switchCell.On);
                        break;
                    case EntryCell entryCell:
                        Show(list, $"{entryCell.Label}: [{entryCell.Text}]{hold}", tap, t => { entryCell.Text = t; entryCell.SendCompleted(); });
                        break;
                    case ViewCell viewCell:
                        Show(list, $"row {i + 1}{hold}", tap);
                        indent++;
                        Walk(viewCell.View);
                        indent--;
                        break;
                }
                row = null;
            }
            if (cells.Count > MaxRows)
                Line($"… {cells.Count - MaxRows} more rows");
            indent--;
        }

        /// <summary>One line for a plot: its title, then each series with its count and newest point.</summary>
        static string Summary(PlotModel model)
        {
            if (model == null)
                return "plot: (none)";
            bool dates = model.Axes.Any(a => a is DateTimeAxis && a.IsHorizontal());
            IEnumerable<string> series = model.Series.Where(s => s.IsVisible).Select(s =>
            {
                List<DataPoint> points = (s as DataPointSeries)?.Points ?? new List<DataPoint>();
                if (points.Count == 0)
                    return $"{s.Title}: no points";
                DataPoint last = points.OrderBy(p => p.X).Last();
                string x = dates ? DateTimeAxis.ToDateTime(last.X).ToString("g") : last.X.ToString("0.##");
                return $"{s.Title}: {points.Count} points, newest {x} = {last.Y:0.##}";
            });
            string notes = model.Annotations.Count > 0 ? $"; notes: {model.Annotations.Count}" : "";
            return $"plot{(string.IsNullOrEmpty(model.Title) ? "" : " " + model.Title)}: {string.Join("; ", series.DefaultIfEmpty("no series"))}{notes}";
        }

        static string FileOf(ImageSource source) => (source as FileImageSource)?.File ?? "image";
    }
}
