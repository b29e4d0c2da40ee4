// Stands in for the phone's display and touch screen: prints the current Xamarin.Forms page as numbered lines and takes typed touches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using CompoundButton = Android.Widget.CompoundButton;
using TextView = Android.Widget.TextView;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidDevice
{
    public sealed class Item
    {
        public int Number { get; internal set; }
        public int Depth { get; internal set; }
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public Element Element { get; internal set; }
        public Cell Cell { get; internal set; }
        public ListView List { get; internal set; }
        public int Row { get; internal set; }
        public GoogleMap Map { get; internal set; }
        public Marker Marker { get; internal set; }

        public override string ToString()
        {
            return Number.ToString().PadLeft(3) + " " + new string(' ', Depth * 2) + Kind.PadRight(9) + " " + Text;
        }
    }

    public sealed class Dialog
    {
        public string Kind { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string Accept { get; internal set; }
        public string Cancel { get; internal set; }
        public string Destruction { get; internal set; }
        public IReadOnlyList<string> Options { get; internal set; } = new string[0];
        public string Placeholder { get; internal set; }
        public string InitialValue { get; internal set; }
        internal Action<string> Answer;
    }

    public sealed class Screen
    {
        readonly Phone phone;
        readonly object gate = new object();
        readonly List<string> lines = new List<string>();
        readonly List<Item> items = new List<Item>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly ConditionalWeakTable<Element, IVisualElementRenderer> renderers = new ConditionalWeakTable<Element, IVisualElementRenderer>();
        readonly ConditionalWeakTable<object, object> attached = new ConditionalWeakTable<object, object>();
        List<Page> appeared = new List<Page>();
        VisualElement focused;
        int shownLines;

        internal Screen(Phone phone)
        {
            this.phone = phone;
            Capture = TextWriter.Synchronized(new LineWriter(this));
        }

        internal TextWriter Capture { get; }

        public Application Application { get; private set; }

        // Longest wait for the app to become idle after a touch.
        public int MaxWaitMs { get; set; } = 30000;

        // The numbered views of the last print.
        public IReadOnlyList<Item> Items => items.ToList();

        // The dialog on top, or null.
        public Dialog Dialog
        {
            get
            {
                lock (gate)
                    return dialogs.LastOrDefault();
            }
        }

        // The page the person sees (the drawer when it is open).
        public Page Page => phone.MainThread.Invoke(() => DisplayChain().LastOrDefault());

        // Every line the stand-ins showed on the device ("[toast] …"), oldest first.
        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (gate)
                    return lines.ToList();
            }
        }

        internal void Load(FormsAppCompatActivity activity, Application application)
        {
            Unload();
            Application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Show(new Dialog
            {
                Kind = "alert", Title = args.Title, Message = args.Message, Accept = args.Accept, Cancel = args.Cancel,
                Answer = answer => args.SetResult(args.Accept != null && answer != null && (Same(answer, "yes") || Same(answer, args.Accept)))
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Show(new Dialog
            {
                Kind = "choose", Title = args.Title, Cancel = args.Cancel, Destruction = args.Destruction,
                Options = (args.Buttons ?? new string[0]).Where(b => b != null).ToList(), Answer = args.SetResult
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Show(new Dialog
            {
                Kind = "prompt", Title = args.Title, Message = args.Message, Accept = args.Accept, Cancel = args.Cancel,
                Placeholder = args.Placeholder, InitialValue = args.InitialValue, Answer = args.SetResult
            }));
            // A new main page replaces the whole screen, modal pages included.
            application.PropertyChanged += (sender, e) =>
            {
                for (int i = e.PropertyName == nameof(Application.MainPage) ? application.NavigationProxy.ModalStack.Count : 0; i > 0; i--)
                    application.NavigationProxy.PopModalAsync(false);
            };
            application.NavigationProxy.Inner = new GlobalNavigation();
            phone.MainThread.AfterEach = Sync;
        }

        // The platform behind pages outside a NavigationPage: it keeps the modal stack and, like Android's, refuses stack navigation.
        sealed class GlobalNavigation : INavigation
        {
            readonly List<Page> modals = new List<Page>();
            static Exception Refused(string what) => new InvalidOperationException(what + " is not supported globally on Android, please use a NavigationPage.");
            public IReadOnlyList<Page> ModalStack => modals;
            public IReadOnlyList<Page> NavigationStack => new List<Page>();
            /// <summary>
            /// Both modal calls ignore the animated flag and change the stack at once, whereas
            /// Xamarin.Forms on Android animates a modal push or pop when that flag is true.
            /// </summary>
            public Task PushModalAsync(Page page) => PushModalAsync(page, true);
            public Task PushModalAsync(Page page, bool animated) { modals.Add(page); return Task.CompletedTask; }
            public Task<Page> PopModalAsync() => PopModalAsync(true);
            public Task<Page> PopModalAsync(bool animated) { var page = modals.Last(); modals.Remove(page); return Task.FromResult(page); }
            public Task PushAsync(Page page) => throw Refused("PushAsync");
            public Task PushAsync(Page page, bool animated) => throw Refused("PushAsync");
            public Task<Page> PopAsync() => throw Refused("PopAsync");
            public Task<Page> PopAsync(bool animated) => throw Refused("PopAsync");
            public Task PopToRootAsync() => throw Refused("PopToRootAsync");
            public Task PopToRootAsync(bool animated) => throw Refused("PopToRootAsync");
            public void InsertPageBefore(Page page, Page before) => throw Refused("InsertPageBefore");
            public void RemovePage(Page page) => throw Refused("RemovePage");
        }

        internal void Unload()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        }

        // One typed touch (see Help); waits until the app is idle and returns what the screen then shows.
        public string Do(string command)
        {
            if (phone.MainThread.IsCurrent)
                throw new InvalidOperationException("Touches come from outside the app's UI thread.");
            string note;
            try
            {
                note = phone.IsRunning ? phone.MainThread.Invoke(() => Touch(command.Trim()), MaxWaitMs) : "the app is not running";
            }
            catch (Exception e) when (e is InvalidOperationException || e is TimeoutException)
            {
                note = e.Message;
            }
            WaitIdle();
            return Print(note);
        }

        public bool WaitIdle()
        {
            return phone.MainThread.WaitIdle(300, MaxWaitMs);
        }

        // What the screen shows now: new device lines, then the page and the dialog on top.
        public string Print(string note = null)
        {
            var text = new StringBuilder(TakeLines());
            if (!string.IsNullOrEmpty(note))
                text.AppendLine("! " + note);
            if (phone.IsRunning && !phone.MainThread.IsStopped)
            {
                try
                {
                    text.Append(phone.MainThread.Invoke(Render, MaxWaitMs));
                }
                catch (Exception e) when (e is InvalidOperationException || e is TimeoutException)
                {
                    text.AppendLine("! " + e.Message);
                }
            }
            return text.ToString();
        }

        public static string Help =>
            "tap N | tap N lat,lng (map) | row N | type N text | done N | pick N option | toggle N | toolbar NAME | back | drawer\n" +
            "answer yes|no|text|option | cancel | gps lat,lng|off | wait | screen | quit\n";

        internal string TakeLines()
        {
            lock (gate)
            {
                var text = string.Concat(lines.Skip(shownLines).Select(l => l + "\n"));
                shownLines = lines.Count;
                return text;
            }
        }

        void AddLine(string line)
        {
            lock (gate)
                lines.Add(line);
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // ---- following the pages: appearing, disappearing, renderers ----

        List<Page> ShownChain()
        {
            var chain = new List<Page>();
            var top = Application?.MainPage;
            var modals = top?.Navigation.ModalStack;
            if (modals != null && modals.Count > 0)
                top = modals.Last();
            for (var page = top; page != null;)
            {
                chain.Add(page);
                if (page is FlyoutPage flyout)
                {
                    if (flyout.Flyout != null)
                        chain.Add(flyout.Flyout);
                    page = flyout.Detail;
                }
                else
                    page = (page as NavigationPage)?.CurrentPage ?? (page as TabbedPage)?.CurrentPage;
            }
            return chain;
        }

        List<Page> DisplayChain()
        {
            var chain = ShownChain();
            var flyout = chain.OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (flyout != null)
                return chain.Take(chain.IndexOf(flyout) + 1).Append(flyout.Flyout).ToList();
            return chain.Where(p => !(p.Parent is FlyoutPage f && f.Flyout == p)).ToList();
        }

        void Sync()
        {
            if (Application == null)
                return;
            for (int pass = 0; pass < 5; pass++)
            {
                var chain = ShownChain();
                if (chain.SequenceEqual(appeared))
                    return;
                var old = appeared;
                appeared = chain;
                foreach (var page in old.AsEnumerable().Reverse().Where(p => !chain.Contains(p)))
                    page.SendDisappearing();
                foreach (var page in chain)
                    AttachTree(page);
                foreach (var page in chain.Where(p => !old.Contains(p)))
                    page.SendAppearing();
            }
        }

        void AttachTree(Element element)
        {
            if (element == null)
                return;
            AttachOne(element);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                AttachTree(child);
        }

        // What the platform does for each element it shows: enables it and gives it its exported renderer.
        void AttachOne(Element element)
        {
            if (!attached.TryGetValue(element, out _))
            {
                attached.Add(element, null);
                if (element is Page page)
                    page.DescendantAdded += (sender, e) => AttachTree(e.Element);
                if (element is VisualElement visual)
                {
                    visual.IsPlatformEnabled = true;
                    visual.FocusChangeRequested += OnFocusChangeRequested;
                    var type = Registrar.Registered.GetHandlerType(element.GetType());
                    // An element whose type has no registered renderer gets no renderer here, so
                    // RendererOf later gives null for it; Xamarin.Forms on Android instead falls
                    // back to a default renderer for such an element.
                    if (type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type))
                    {
                        var ctor = type.GetConstructor(new[] { typeof(Android.Content.Context) });
                        var renderer = (IVisualElementRenderer)(ctor != null ? ctor.Invoke(new object[] { Forms.Context }) : Activator.CreateInstance(type, true));
                        renderers.AddOrUpdate(element, renderer);
                        renderer.SetElement(visual);
                    }
                }
            }
        }

        IVisualElementRenderer RendererOf(Element element)
        {
            return element != null && renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            var element = (VisualElement)sender;
            if (e.Focus && element is Picker picker)
                OpenPicker(picker);
            else if (e.Focus)
                SetFocus(element);
            else if (focused == element)
                SetFocus(null);
            e.Result = true;
        }

        void SetFocus(VisualElement element)
        {
            if (focused == element)
                return;
            var old = focused;
            focused = element;
            old?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            element?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
        }

        void OpenPicker(Picker picker)
        {
            SetFocus(picker);
            Show(new Dialog
            {
                Kind = "pick", Title = picker.Title, Options = picker.Items.ToList(), Cancel = "Cancel",
                Answer = answer =>
                {
                    int index = OptionIndex(picker.Items.ToList(), answer);
                    if (index >= 0)
                        picker.SelectedIndex = index;
                    SetFocus(null);
                }
            });
        }

        // The back key reached the Forms activity: the modal page on top, else the main page, may take it.
        internal bool GoBack()
        {
            var modals = Application?.MainPage?.Navigation.ModalStack;
            if (modals != null && modals.Count > 0)
            {
                var top = modals.Last();
                if (!top.SendBackButtonPressed())
                    top.Navigation.PopModalAsync();
                return true;
            }
            return Application?.MainPage?.SendBackButtonPressed() ?? false;
        }

        void Show(Dialog dialog)
        {
            lock (gate)
                dialogs.Add(dialog);
        }

        // ---- printing ----

        string Render()
        {
            var text = new StringBuilder();
            items.Clear();
            var chain = DisplayChain();
            var page = chain.LastOrDefault();
            if (page == null)
                return text.AppendLine("(nothing on the screen)").ToString();
            var nav = chain.OfType<NavigationPage>().LastOrDefault();
            text.AppendLine("==== " + (nav != null && nav.Navigation.NavigationStack.Count > 1 ? "< " : string.Empty)
                + (string.IsNullOrWhiteSpace(page.Title) ? string.Empty : page.Title.Trim() + " ") + "[" + page.GetType().Name + "]" + (page.IsBusy ? " (busy)" : string.Empty) + " ====");
            var toolbar = Toolbar(chain);
            if (toolbar.Count > 0)
                text.AppendLine("toolbar: " + string.Join(" | ", toolbar.Select(ToolbarName)));
            Walk(page, 0, false);
            foreach (var item in items)
                text.AppendLine(item.ToString());
            var dialog = Dialog;
            if (dialog != null)
            {
                text.AppendLine("+--- " + dialog.Kind + (string.IsNullOrEmpty(dialog.Title) ? string.Empty : ": " + dialog.Title) + " ---");
                if (!string.IsNullOrEmpty(dialog.Message))
                    text.AppendLine("| " + dialog.Message.Replace("\n", "\n| "));
                for (int i = 0; i < dialog.Options.Count; i++)
                    text.AppendLine("| " + (i + 1).ToString().PadLeft(2) + " " + dialog.Options[i]);
                if (dialog.Kind == "prompt")
                    text.AppendLine("| [" + dialog.Placeholder + "] " + dialog.InitialValue);
                var keys = new List<string>();
                if (dialog.Destruction != null)
                    keys.Add("answer " + dialog.Destruction);
                if (dialog.Accept != null)
                    keys.Add((dialog.Kind == "prompt" ? "answer TEXT" : "answer yes") + " = " + dialog.Accept);
                if (dialog.Cancel != null)
                    keys.Add((dialog.Kind == "alert" && dialog.Accept != null ? "answer no" : "cancel") + " = " + dialog.Cancel);
                text.AppendLine("| " + string.Join(", ", keys));
                text.AppendLine("+---");
            }
            return text.ToString();
        }

        static List<ToolbarItem> Toolbar(List<Page> chain)
        {
            return chain.Where(p => !(p.Parent is FlyoutPage f && f.Flyout == p)).SelectMany(p => p.ToolbarItems).ToList();
        }

        static string ToolbarName(ToolbarItem item)
        {
            return !string.IsNullOrEmpty(item.Text) ? item.Text : ImageName(item.IconImageSource);
        }

        Item Add(string kind, string text, Element element, int depth)
        {
            var item = new Item { Number = items.Count + 1, Kind = kind, Text = text, Element = element, Depth = depth };
            if (element is VisualElement visual && !visual.IsEnabled)
                item.Text += " (disabled)";
            items.Add(item);
            return item;
        }

        void Walk(Element element, int depth, bool inRow)
        {
            if (element == null || element is VisualElement visual && !visual.IsVisible)
                return;
            AttachOne(element);
            var view = element as View;
            bool tappable = view != null && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            var native = RendererOf(element)?.View;
            switch (element)
            {
                case ListView list:
                    AddList(list, depth);
                    return;
                case Xamarin.Forms.Maps.Map map:
                    AddMap(map, depth);
                    return;
                case Label label:
                    var labelText = LabelText(label);
                    if (tappable)
                        Add("label", labelText + " [tap]", label, depth);
                    else if (!inRow && labelText.Length > 0)
                        Add("label", labelText, label, depth);
                    return;
                case Entry entry:
                    Add("entry", Field(entry.Placeholder, entry.Text, entry.IsPassword), entry, depth);
                    return;
                case Editor editor:
                    Add("editor", Field(editor.Placeholder, editor.Text, false), editor, depth);
                    return;
                case SearchBar search:
                    Add("search", Field(search.Placeholder, search.Text, false), search, depth);
                    return;
                case Button button:
                    Add("button", "(" + button.Text + ")", button, depth);
                    return;
                case ImageButton imageButton:
                    Add("button", "(" + ImageName(imageButton.Source) + ")", imageButton, depth);
                    return;
                case Picker picker:
                    Add("picker", "[" + picker.Title + "] " + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : string.Empty)
                        + " {" + string.Join(" ", picker.Items.Select((o, i) => (i + 1) + ":" + o)) + "}", picker, depth);
                    return;
                case DatePicker date:
                    Add("date", date.Date.ToString("yyyy-MM-dd"), date, depth);
                    return;
                case TimePicker time:
                    Add("time", time.Time.ToString(@"hh\:mm"), time, depth);
                    return;
                case Switch toggle:
                    Add("switch", toggle.IsToggled ? "on" : "off", toggle, depth);
                    return;
                case CheckBox check:
                    Add("checkbox", check.IsChecked ? "[x]" : "[ ]", check, depth);
                    return;
                case RadioButton radio:
                    Add("radio", (radio.IsChecked ? "(o) " : "( ) ") + radio.Content, radio, depth);
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                        Add("busy", "...", busy, depth);
                    return;
            }
            if (native is CompoundButton compound)
            {
                Add(native is Android.Widget.RadioButton ? "radio" : "check", (compound.Checked ? "(o) " : "( ) ") + compound.Text, element, depth);
                return;
            }
            var children = Children(element);
            if (tappable)
            {
                var summary = children.Count == 0 ? ImageName(element.GetType().GetProperty("Source")?.GetValue(element) as ImageSource) : Summary(element);
                Add(children.Count == 0 ? "image" : "tappable", summary + " [tap]", element, depth);
                depth++;
                inRow = true;
            }
            foreach (var child in children)
                Walk(child, depth, inRow);
        }

        static List<Element> Children(Element element)
        {
            var children = ((IElementController)element).LogicalChildren.ToList();
            if (element is Grid)
                children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c)).ToList();
            return children;
        }

        void AddList(ListView list, int depth)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            Add("list", cells.Count + " rows", list, depth);
            if (list.Header is View header)
                Walk(header, depth + 1, false);
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var view = (cell as ViewCell)?.View;
                if (!attached.TryGetValue(cell, out _))
                {
                    attached.Add(cell, null);
                    AttachTree(view);
                    cell.SendAppearing();
                }
                string text;
                switch (cell)
                {
                    case TextCell textCell:
                        text = textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? string.Empty : " | " + textCell.Detail);
                        break;
                    case SwitchCell switchCell:
                        text = switchCell.Text + ": " + (switchCell.On ? "on" : "off");
                        break;
                    case EntryCell entryCell:
                        text = Field(entryCell.Label + " " + entryCell.Placeholder, entryCell.Text, false);
                        break;
                    default:
                        text = view == null ? string.Empty : Summary(view);
                        break;
                }
                var row = Add("row", text, cell, depth + 1);
                row.Cell = cell;
                row.List = list;
                row.Row = i;
                if (view != null)
                    Walk(view, depth + 2, true);
            }
            if (list.Footer is View footer)
                Walk(footer, depth + 1, false);
        }

        void AddMap(Xamarin.Forms.Maps.Map map, int depth)
        {
            var googleMap = (RendererOf(map) as Xamarin.Forms.Maps.Android.MapRenderer)?.Map;
            if (googleMap == null)
            {
                Add("map", map.Pins.Count + " pins", map, depth);
                for (int i = 0; i < map.Pins.Count; i++)
                {
                    var pin = map.Pins[i];
                    Add("pin", pin.Label + (string.IsNullOrEmpty(pin.Address) ? string.Empty : " - " + pin.Address) + " @" + Coordinates(pin.Position.Latitude, pin.Position.Longitude), map, depth + 1).Row = i;
                }
                return;
            }
            Add("map", googleMap.Markers.Count + " markers", map, depth).Map = googleMap;
            foreach (var marker in googleMap.Markers)
            {
                var hue = marker.Icon.Hue == BitmapDescriptorFactory.HueBlue ? "blue" : marker.Icon.Hue == BitmapDescriptorFactory.HueGreen ? "green" : marker.Icon.Hue == BitmapDescriptorFactory.HueRed ? "red" : marker.Icon.Hue.ToString(CultureInfo.InvariantCulture);
                var item = Add("marker", marker.Title + (string.IsNullOrEmpty(marker.Snippet) ? string.Empty : " - " + marker.Snippet) + " (" + hue + ") @" + Coordinates(marker.Position.Latitude, marker.Position.Longitude), map, depth + 1);
                item.Map = googleMap;
                item.Marker = marker;
            }
        }

        static string Coordinates(double latitude, double longitude)
        {
            return latitude.ToString(CultureInfo.InvariantCulture) + "," + longitude.ToString(CultureInfo.InvariantCulture);
        }

        static string LabelText(Label label)
        {
            var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
            return (text ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " / ").Trim();
        }

        static string Field(string placeholder, string text, bool password)
        {
            text = text ?? string.Empty;
            return "[" + (placeholder ?? string.Empty).Trim() + "] " + (password ? new string('*', text.Length) : text);
        }

        static string Summary(Element element)
        {
            var parts = new List<string>();
            void Collect(Element e)
            {
                if (e is VisualElement v && !v.IsVisible)
                    return;
                if (e is Label label && LabelText(label).Length > 0)
                    parts.Add(LabelText(label));
                else if (e is View view && view.GestureRecognizers.Count == 0 && view.GetType().GetProperty("Source")?.GetValue(view) is ImageSource source)
                    parts.Add("<" + ImageName(source) + ">");
                foreach (var child in Children(e))
                    Collect(child);
            }
            Collect(element);
            var text = string.Join(" | ", parts);
            return text.Length > 200 ? text.Substring(0, 200) + "..." : text;
        }

        static string ImageName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case null:
                    return string.Empty;
                default:
                    return "image";
            }
        }

        // ---- touches ----

        // The app's own exception in a touch handler ends like any uncaught one on the UI thread.
        string Touch(string command)
        {
            try
            {
                return Execute(command);
            }
            catch (Exception e)
            {
                MainThread.Crash(e);
                return null;
            }
        }

        string Execute(string command)
        {
            var space = command.IndexOf(' ');
            var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            if (Dialog != null && (verb == "answer" || verb == "cancel" || verb == "back"))
                return Close(verb == "answer" ? rest : null);
            switch (verb)
            {
                case "":
                case "wait":
                case "screen":
                    return null;
                case "help":
                    return Help;
                case "quit":
                    phone.Close();
                    return null;
                case "gps":
                    var position = Plugin.Geolocator.GeolocatorImplementation.Parse(rest);
                    Plugin.Geolocator.GeolocatorImplementation.DevicePosition = position;
                    Console.WriteLine("[gps] " + (position == null ? "off" : Coordinates(position.Latitude, position.Longitude)));
                    return null;
                case "answer":
                case "cancel":
                    return "no dialog is open";
            }
            if (Dialog != null)
                return "the " + Dialog.Kind + " dialog is open: answer it first (or cancel)";
            switch (verb)
            {
                case "back":
                    phone.Back();
                    return null;
                case "drawer":
                    var flyout = ShownChain().OfType<FlyoutPage>().FirstOrDefault();
                    if (flyout == null)
                        return "this page has no drawer";
                    flyout.IsPresented = !flyout.IsPresented;
                    return null;
                case "toolbar":
                    var toolbar = Toolbar(DisplayChain());
                    var tool = toolbar.FirstOrDefault(t => Same(ToolbarName(t), rest) || Same(Path.GetFileNameWithoutExtension(ToolbarName(t)), rest))
                        ?? (int.TryParse(rest, out var toolIndex) && toolIndex >= 1 && toolIndex <= toolbar.Count ? toolbar[toolIndex - 1] : null);
                    if (tool == null)
                        return "no toolbar item " + rest;
                    if (!tool.IsEnabled)
                        return "toolbar item " + rest + " is disabled";
                    ((IMenuItemController)tool).Activate();
                    return null;
            }
            var arguments = rest.Split(new[] { ' ' }, 2);
            var text = arguments.Length > 1 ? arguments[1] : string.Empty;
            if (!int.TryParse(arguments[0], out var number) || number < 1 || number > items.Count)
                return verb == "tap" || verb == "row" || verb == "type" || verb == "done" || verb == "pick" || verb == "toggle" ? "no item " + arguments[0] + " on the screen" : "unknown command: " + command + "\n" + Help;
            var item = items[number - 1];
            switch (verb)
            {
                case "tap":
                    if (item.Kind == "map" && item.Map != null)
                        return TapMap(item.Map, text);
                    return Tap(item);
                case "row":
                    return Tap(item);
                case "type":
                    return Type(item, text);
                case "done":
                    return Done(item);
                case "pick":
                    return Pick(item, text);
                case "toggle":
                    return Toggle(item);
            }
            return "unknown command: " + command + "\n" + Help;
        }

        string Close(string answer)
        {
            var dialog = Dialog;
            lock (gate)
                dialogs.Remove(dialog);
            if (answer == null)
            {
                dialog.Answer(dialog.Kind == "alert" || dialog.Kind == "prompt" ? null : dialog.Cancel);
                return null;
            }
            if (dialog.Kind == "prompt")
            {
                dialog.Answer(answer);
                return null;
            }
            if (dialog.Kind == "alert")
            {
                if (dialog.Accept != null && !new[] { "yes", "no", dialog.Accept, dialog.Cancel }.Any(a => Same(a, answer)))
                {
                    lock (gate)
                        dialogs.Add(dialog);
                    return "answer yes or no";
                }
                dialog.Answer(answer);
                return null;
            }
            if (Same(answer, dialog.Cancel) || Same(answer, dialog.Destruction))
            {
                dialog.Answer(Same(answer, dialog.Cancel) ? dialog.Cancel : dialog.Destruction);
                return null;
            }
            int index = OptionIndex(dialog.Options, answer);
            if (index < 0)
            {
                lock (gate)
                    dialogs.Add(dialog);
                return "no option " + answer;
            }
            dialog.Answer(dialog.Options[index]);
            return null;
        }

        // An option by its text, else by its number (from 1).
        static int OptionIndex(IReadOnlyList<string> options, string answer)
        {
            for (int i = 0; i < options.Count; i++)
                if (Same(options[i], answer))
                    return i;
            return int.TryParse(answer, out var n) && n >= 1 && n <= options.Count ? n - 1 : -1;
        }

        static string TapMap(GoogleMap map, string text)
        {
            var point = Plugin.Geolocator.GeolocatorImplementation.Parse(text);
            if (point == null)
                return "tap a map at a point: tap N lat,lng";
            map.Click(new LatLng(point.Latitude, point.Longitude));
            return null;
        }

        string Tap(Item item)
        {
            if (item.Marker != null)
            {
                item.Map.ClickInfoWindow(item.Marker);
                return null;
            }
            if (item.Kind == "pin")
            {
                ((Xamarin.Forms.Maps.Map)item.Element).Pins[item.Row].SendTap();
                return null;
            }
            if (item.Cell != null)
                return TapRow(item.List, item.Cell);
            for (var element = item.Element; element != null && !(element is Page); element = element.Parent)
            {
                if (element is VisualElement visual && !visual.IsEnabled)
                    return "item " + item.Number + " is disabled";
                var native = RendererOf(element)?.View;
                switch (element)
                {
                    case Cell cell when cell.Parent is ListView list:
                        return TapRow(list, cell);
                    case Button button:
                        if (!(native?.PerformClick() ?? false))
                        {
                            ((IButtonController)button).SendPressed();
                            ((IButtonController)button).SendReleased();
                            ((IButtonController)button).SendClicked();
                        }
                        return null;
                    case ImageButton imageButton:
                        if (!(native?.PerformClick() ?? false))
                        {
                            ((IButtonController)imageButton).SendPressed();
                            ((IButtonController)imageButton).SendReleased();
                            ((IButtonController)imageButton).SendClicked();
                        }
                        return null;
                    case InputView input:
                        SetFocus(input);
                        return null;
                    case Picker picker:
                        OpenPicker(picker);
                        return null;
                    case Switch _:
                    case CheckBox _:
                    case RadioButton _:
                        return Toggle(item);
                }
                if (native is CompoundButton)
                    return Toggle(item);
                var taps = element is View view ? view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() : new List<TapGestureRecognizer>();
                if (taps.Count > 0)
                {
                    foreach (var tap in taps)
                        tap.SendTapped((View)element);
                    return null;
                }
            }
            return "item " + item.Number + " does nothing when tapped";
        }

        string TapRow(ListView list, Cell cell)
        {
            if (!list.IsEnabled || !cell.IsEnabled)
                return "the row is disabled";
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            int index = Enumerable.Range(0, cells.Count).FirstOrDefault(i => cells[i] == cell);
            if (cell is SwitchCell switchCell)
                switchCell.On = !switchCell.On;
            list.NotifyRowTapped(index, cell);
            return null;
        }

        string Type(Item item, string text)
        {
            switch (item.Element)
            {
                case InputView input:
                    if (!input.IsEnabled || input.IsReadOnly)
                        return "item " + item.Number + " takes no typing";
                    SetFocus(input);
                    if (text.Length > input.MaxLength)
                        text = text.Substring(0, input.MaxLength);
                    if (RendererOf(input)?.View is TextView native)
                        native.Text = text;
                    else
                        input.Text = text;
                    return null;
                case DatePicker date:
                    if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                        return "not a date: " + text;
                    date.Date = day.Date;
                    return null;
                case TimePicker time:
                    if (!TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var clock))
                        return "not a time: " + text;
                    time.Time = clock;
                    return null;
            }
            if (item.Cell is EntryCell entryCell)
            {
                entryCell.Text = text;
                return null;
            }
            return "item " + item.Number + " takes no typing";
        }

        string Done(Item item)
        {
            if (RendererOf(item.Element)?.View is TextView native)
            {
                native.OnEditorAction(native.ImeOptions == 0 ? Android.Views.InputMethods.ImeAction.Done : native.ImeOptions);
                return null;
            }
            switch (item.Element)
            {
                case Entry entry:
                    entry.Unfocus();
                    entry.SendCompleted();
                    return null;
                case Editor editor:
                    editor.Unfocus();
                    editor.SendCompleted();
                    return null;
                case SearchBar search:
                    search.OnSearchButtonPressed();
                    return null;
            }
            return "item " + item.Number + " has no keyboard";
        }

        string Pick(Item item, string option)
        {
            if (!(item.Element is Picker picker))
                return "item " + item.Number + " is not a picker";
            if (!picker.IsEnabled)
                return "item " + item.Number + " is disabled";
            int index = OptionIndex(picker.Items.ToList(), option);
            if (index < 0)
                return "no option " + option;
            picker.SelectedIndex = index;
            return null;
        }

        string Toggle(Item item)
        {
            if (item.Element is VisualElement visual && !visual.IsEnabled)
                return "item " + item.Number + " is disabled";
            switch (item.Element)
            {
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return null;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return null;
            }
            if (item.Cell is SwitchCell switchCell)
            {
                switchCell.On = !switchCell.On;
                return null;
            }
            if (RendererOf(item.Element)?.View is CompoundButton compound)
            {
                compound.Checked = compound is Android.Widget.RadioButton || !compound.Checked;
                return null;
            }
            return "item " + item.Number + " has nothing to toggle";
        }

        // Console.Out of the app: tagged lines ("[toast] …") are shown on the device, the rest goes to the developer's console.
        sealed class LineWriter : TextWriter
        {
            readonly Screen screen;
            readonly StringBuilder line = new StringBuilder();

            public LineWriter(Screen screen)
            {
                this.screen = screen;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    line.Clear();
                    if (text.StartsWith("["))
                        screen.AddLine(text);
                    else
                        Console.Error.WriteLine(text);
                }
                else
                    line.Append(value);
            }
        }
    }
}
