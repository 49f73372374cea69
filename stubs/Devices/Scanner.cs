// Stand-in for ZXing.Net.Mobile (ZXing.Mobile) and ZXing.Net.Mobile.Forms: the scanner reads the code that the
// camera sees from the phone stand-in; the scanner page and its overlay only hold what the app sets on them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool AutoRotate { get; set; }
        public bool UseFrontCameraIfAvailable { get; set; }
        public bool TryHarder { get; set; }
        public bool TryInverted { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        // What the camera sees: the phone stand-in answers with the code it is given, empty when nothing is read.
        public static Func<Task<string>> Camera { get; set; } = () => Task.FromResult("");

        public string TopText { get; set; }
        public string BottomText { get; set; }

        public void Torch(bool on) { }

        public void AutoFocus() { }

        public Task<Result> Scan() => Scan(new MobileBarcodeScanningOptions());

        public async Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            string code = await Camera();
            return string.IsNullOrEmpty(code) ? null : new Result(code, null, null, BarcodeFormat.CODE_128);
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Content = customOverlay;
        }

        // The stand-in's scanner page never sees a code, so the event is never raised.
        public event ScanResultDelegate OnScanResult { add { } remove { } }

        public bool DefaultOverlayShowFlashButton { get; set; }
        public bool HasTorch { get; set; }
        public bool IsScanning { get; set; }

        public void AutoFocus() { }

        public void AutoFocus(int x, int y) { }
    }

    public class ZXingDefaultOverlay : Grid
    {
        public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

        public event FlashButtonClickedDelegate FlashButtonClicked { add { } remove { } }

        public bool ShowFlashButton { get; set; }
        public string TopText { get; set; }
        public string BottomText { get; set; }
    }
}
