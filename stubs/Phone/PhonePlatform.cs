// Part of the phone stand-in: what the phone's platform gives Xamarin.Forms. Main-thread calls and timers run on
// the phone's UI thread; the rest of a native platform (drawing, measuring, storage, animation) is not here.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneStandIn
{
    public class PhonePlatform : IPlatformServices
    {
        readonly UiThread ui;

        public PhonePlatform(UiThread ui)
        {
            this.ui = ui;
        }

        public bool IsInvokeRequired => !ui.IsCurrent;

        /// <summary>
        /// Always Light here, whereas a device reports its current theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        /// <summary>
        /// Always Android in this stub, so Device.RuntimePlatform checks take the Android path.
        /// </summary>
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Task.Delay(interval).ContinueWith(_ => ui.Post(__ =>
            {
                if (callback())
                {
                    StartTimer(interval, callback);
                }
            }, null));

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        /// <summary>
        /// Every named size is 14 here, while a platform gives sizes by size and element type.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("no image loading on the phone stand-in");

        public Ticker CreateTicker() => throw new NotSupportedException("no animation on the phone stand-in");

        public IIsolatedStorageFile GetUserStoreForApplication() => new Storage();

        /// <summary>
        /// Only prints the address; a device opens it in another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("(open) " + uri);

        public void QuitApplication() { }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            throw new NotSupportedException("no layout on the phone stand-in");
    }

    /// <summary>The app's own storage (Forms keeps its image cache there): a folder of the machine's temporary files.</summary>
    class Storage : IIsolatedStorageFile
    {
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "appFenravexSealCheck-store")).FullName;

        string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.None);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
