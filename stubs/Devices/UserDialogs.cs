// Stand-in for Acr.UserDialogs: the progress and loading dialogs print their title.
using System;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        /// <summary>
        /// onCancel, cancelText and show are ignored here; the library shows a cancellable progress
        /// dialog.
        /// </summary>
        public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true) => Loading(title);

        public IProgressDialog Loading(string title)
        {
            ShowLoading(title);
            return new ProgressDialog();
        }

        public void ShowLoading(string title) => Console.WriteLine("(" + title + ")");

        public void HideLoading() { }

        class ProgressDialog : IProgressDialog
        {
            public int PercentComplete { get; set; }
            public void Dispose() { }
        }
    }
}
