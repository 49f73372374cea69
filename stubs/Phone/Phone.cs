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
        readonly List<(Element element, object row)> shown = new List<(Element, object)>();
        AlertArguments alert;
        TaskCompletionSource<string> camera;
        Page lastTop;

        public Phone()
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            Device.PlatformServices = new PhonePlatform(ui);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
            {
                alert = args;
                Console.WriteLine("[alert] " + args.Title + ": " + args.Message + "  [" + string.Join("] [", new[] { args.Accept, args.Cancel }.Where(b => b != null)) + "]");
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
                Console.WriteLine("(press a button of the alert: " + string.Join(" or ", new[] { args.Accept, args.Cancel }.Where(b => b != null)) + ")");
                return;
            }
            alert = null;
            args.SetResult(accept);
        }

        void Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3);
            Element element = null;
            object row = null;
            if (words.Length > 1 && int.TryParse(words[1], out int number) && number > 0 && number <= shown.Count)
            {
                (element, row) = shown[number - 1];
            }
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
                    ((ListView)element).SelectedItem = row;
                    return;
                case "":
                    return;
            }
            Console.WriteLine("(commands: list | type N text | tick N | tap N | pick N | quit; N from the last list)");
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
            Walk(TopPage, "");
        }

        void Walk(Element element, string indent)
        {
            if (element is VisualElement view && !view.IsVisible)
            {
                return;
            }
            string locked = element is VisualElement v && !v.IsEnabled ? " (locked)" : "";
            string name = string.IsNullOrEmpty(element.StyleId) ? "" : " " + element.StyleId;
            switch (element)
            {
                case InputView input:
                    Show(element, null, indent + (input is Editor ? "editor" : "entry") + name + ": \"" + input.Text + "\"" + locked);
                    return;
                case CheckBox box:
                    Show(element, null, indent + "check box" + name + ": " + (box.IsChecked ? "[x]" : "[ ]") + locked);
                    return;
                case Button button:
                    Show(element, null, indent + "button" + name + " \"" + button.Text + "\"" + (button.CommandParameter == null ? "" : " (" + button.CommandParameter + ")") + locked);
                    return;
                case Image image when name != "" || image.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    Show(element, null, indent + "image" + name + ": " + image.Source);
                    return;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    Show(element, null, indent + "label" + name + ": " + label.Text);
                    return;
                case ListView list:
                    var groups = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int g = 0; g < (list.IsGroupingEnabled ? groups.Count : 1); g++)
                    {
                        var group = list.IsGroupingEnabled ? groups.GetGroup(g) : groups;
                        if (list.IsGroupingEnabled)
                        {
                            Walk(group.HeaderContent is ViewCell header ? header.View : group.HeaderContent, indent);
                        }
                        foreach (var cell in group)
                        {
                            Show(list, cell.BindingContext, indent + "  row");
                            Walk(cell is ViewCell viewCell ? viewCell.View : cell, indent + "    ");
                        }
                    }
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, indent);
            }
        }

        void Show(Element element, object row, string text)
        {
            shown.Add((element, row));
            Console.WriteLine(shown.Count.ToString().PadLeft(3) + " " + text);
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        }
    }
}
