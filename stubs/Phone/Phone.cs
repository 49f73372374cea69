// The phone stand-in: does on this machine what a phone does for the app. It starts App, shows what the top page
// holds, turns typed lines into taps and typing, shows alerts and takes their answer, and gives the scanner the
// code that the camera sees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Mobile;

namespace PhoneStandIn
{
    public class Phone : IDisposable
    {
        readonly UiThread ui = new UiThread();
        readonly SynchronizationContext before = SynchronizationContext.Current;
        readonly List<(Element element, ListView list, object row)> shown = new List<(Element, ListView, object)>();
        AlertArguments alert;
        TaskCompletionSource<string> camera;
        Page lastTop;

        public Phone()
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            // From here on, main-thread calls and timers from Forms go to this stub's platform
            // instead of a native one.
            Device.PlatformServices = new PhonePlatform(ui);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            // Forms sends DisplayAlert to the platform through MessagingCenter; this stub does not
            // show a dialog but keeps the request until a typed line answers it.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
            {
                alert = args;
                Console.WriteLine("[alert] " + args.Title + ": " + args.Message + "  [" + string.Join("] [", Buttons(args)) + "]");
            });
            MobileBarcodeScanner.Camera = () =>
            {
                Console.WriteLine("[scanner] type the code that the camera sees (empty: nothing read)");
                camera = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return camera.Task;
            };
        }

        public Application App { get; private set; }

        public Page TopPage => App.MainPage.Navigation.ModalStack.LastOrDefault() ?? ((NavigationPage)App.MainPage).CurrentPage;

        /// <summary>Starts the app as a phone does and lists its first page.</summary>
        public void Start()
        {
            App = new appFenravexSealCheck.App();
            // No renderers exist here to mark pages as platform-enabled, so this stub sets that
            // flag itself on the main page, its current page and each pushed modal page.
            App.ModalPushed += (sender, e) => e.Modal.IsPlatformEnabled = true;
            App.MainPage.IsPlatformEnabled = true;
            ((NavigationPage)App.MainPage).CurrentPage.IsPlatformEnabled = true;
            Settle();
        }

        /// <summary>One typed line: the answer to an alert or to the scanner, else a command.</summary>
        public void Input(string line)
        {
            if (alert != null)
            {
                Answer(line.Trim());
            }
            else if (camera != null)
            {
                var seen = camera;
                camera = null;
                seen.SetResult(line.Trim());
            }
            else
            {
                Command(line);
            }
            Settle();
        }

        void Answer(string button)
        {
            var args = alert;
            bool accept = string.Equals(button, args.Accept, StringComparison.OrdinalIgnoreCase);
            if (!accept && !string.Equals(button, args.Cancel, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("(press a button of the alert: " + string.Join(" or ", Buttons(args)) + ")");
                return;
            }
            alert = null;
            args.SetResult(accept);
        }

        static IEnumerable<string> Buttons(AlertArguments args) => new[] { args.Accept, args.Cancel }.Where(b => b != null);

        void Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3);
            string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length + 1) : "";
            var (element, list, row) = words.Length > 1 ? Target(words[0] == "type" ? words[1] : rest) : default;
            switch (words[0])
            {
                case "list":
                    List();
                    return;
                case "type" when element is InputView input:
                    if (input.IsEnabled)
                    {
                        input.Text = words.Length > 2 ? words[2] : "";
                    }
                    else
                    {
                        Console.WriteLine("(that field is locked)");
                    }
                    return;
                case "tick" when element is CheckBox box:
                    box.IsChecked = !box.IsChecked;
                    return;
                case "tap" when element is Button button:
                    ((IButtonController)button).SendClicked();
                    return;
                case "tap" when element is Image image:
                    foreach (var tap in image.GestureRecognizers.OfType<TapGestureRecognizer>())
                    {
                        tap.SendTapped(image);
                    }
                    return;
                case "pick" when row != null:
                    list.SelectedItem = row;
                    return;
                case "":
                    return;
            }
            Console.WriteLine("(commands: list | type N text | tick N | tap N | pick N | quit; N: a number of the last list, or a name or text shown there)");
        }

        /// <summary>What a number of the last list stands for, or what the top page shows under that name or text.</summary>
        (Element element, ListView list, object row) Target(string word)
        {
            if (int.TryParse(word, out int number))
            {
                return number > 0 && number <= shown.Count ? shown[number - 1] : default;
            }
            shown.Clear();
            Walk(TopPage, null, null, "", false);
            return shown.FirstOrDefault(s => s.element.StyleId == word || (s.element as Button)?.Text == word || (s.element as Label)?.Text == word);
        }

        void Settle()
        {
            ui.RunUntilIdle(() => alert != null || camera != null);
            if (TopPage != lastTop)
            {
                lastTop = TopPage;
                List();
            }
        }

        /// <summary>Numbers what the top page shows: fields, check boxes, buttons, tappable or named images, labels and list rows.</summary>
        public void List()
        {
            shown.Clear();
            Console.WriteLine("== " + TopPage.GetType().Name + " ==");
            Walk(TopPage, null, null, "", true);
        }

        void Walk(Element element, ListView list, object row, string indent, bool print)
        {
            if (element is VisualElement view && !view.IsVisible)
            {
                return;
            }
            string locked = element is VisualElement v && !v.IsEnabled ? " (locked)" : "";
            string name = string.IsNullOrEmpty(element.StyleId) ? "" : " " + element.StyleId;
            void Show(string text)
            {
                shown.Add((element, list, row));
                if (print)
                {
                    Console.WriteLine(shown.Count.ToString().PadLeft(3) + " " + indent + text);
                }
            }
            switch (element)
            {
                case InputView input:
                    Show((input is Editor ? "editor" : "entry") + name + ": \"" + input.Text + "\"" + locked);
                    return;
                case CheckBox box:
                    Show("check box" + name + ": " + (box.IsChecked ? "[x]" : "[ ]") + locked);
                    return;
                case Button button:
                    Show("button" + name + " \"" + button.Text + "\"" + (button.CommandParameter == null ? "" : " (" + button.CommandParameter + ")") + locked);
                    return;
                case Image image when name != "" || image.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    Show("image" + name + ": " + image.Source);
                    return;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    Show("label" + name + ": " + label.Text);
                    return;
                case ListView listView:
                    var groups = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                    for (int g = 0; g < (listView.IsGroupingEnabled ? groups.Count : 1); g++)
                    {
                        var group = listView.IsGroupingEnabled ? groups.GetGroup(g) : groups;
                        if (listView.IsGroupingEnabled)
                        {
                            Walk(((ViewCell)group.HeaderContent).View, null, null, indent, print);
                        }
                        foreach (var cell in group)
                        {
                            Walk(cell, listView, cell.BindingContext, indent + "  ", print);
                        }
                    }
                    return;
                case ViewCell cell:
                    Show("row");
                    Walk(cell.View, list, row, indent + "  ", print);
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, list, row, indent, print);
            }
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            SynchronizationContext.SetSynchronizationContext(before);
        }
    }
}
