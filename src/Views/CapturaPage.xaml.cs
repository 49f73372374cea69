/*
 * Drives a capture screen where the user takes a seal photo, reads its code with the camera
 * scanner or types it, enters a container number and remarks, adds up to three extra photos, and
 * saves the record through CaptureRepository. The scan button first takes the seal photo and then
 * calls Scanner. Scanner runs a normal scan and, if that reads nothing, a second scan that also
 * accepts inverted codes. Meanwhile a two-second timer keeps refocusing the camera until Stop
 * cancels it. Photo paths live in fields shared by TomarFoto, the tap handlers that open ViewFoto,
 * the delete button and the save button; saving empties the modal stack and opens OptionsPage.
 */
using appFenravexSealCheck.Helpers;
using appFenravexSealCheck.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PinchZoomImage;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace appFenravexSealCheck.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CapturaPage : ContentPage
    {
        /// <summary>
        /// User passed in at construction; its Id prefixes photo names, and its supervisor and
        /// location values are copied into the saved capture.
        /// </summary>
        public User actualUser;
        /// <summary>
        /// File paths of the seal photo and the three extra photos; a null or empty path marks a
        /// free slot for BtnAddFoto and BtnDelFoto, and these paths are what BtnGuardar stores.
        /// </summary>
        private String fotoSello, fotoUno, fotoDos, fotoTres;
        /// <summary>
        /// MediaFile objects for the extra photo slots, set and cleared together with fotoUno,
        /// fotoDos and fotoTres.
        /// </summary>
        private MediaFile imgF1, imgF2, imgF3;
        /// <summary>
        /// Set by the flash checkbox; when true, each tick of Scanner's timer turns the torch on
        /// while no result has arrived.
        /// </summary>
        private Boolean FlagFlashLight;
        /// <summary>
        /// Token source watched by the refocus timer of the scan in progress; Stop swaps in a new
        /// one and cancels the old one, which ends that timer.
        /// </summary>
        private CancellationTokenSource cancelTimer;

        public CapturaPage(User user, String NumContenedor)
        {
            InitializeComponent();
            actualUser = user;
            // A given container number is fixed for the whole capture, as on the verification page.
            if (NumContenedor != "")
            {
                txtContenedor.Text = NumContenedor;
                txtContenedor.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens a ZXing scanner page modally with its own overlay and toolbar, and handles the
        /// result inside the scan event on the main thread instead of returning it.
        /// </summary>
        private void IniciarScan()
        {
            MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
            {
                AutoRotate = false,
                UseFrontCameraIfAvailable = false,
                TryHarder = true
            };
            // Only these seven formats are decoded; a code in any other format gives no result on
            // this page.
            List<ZXing.BarcodeFormat> formatosLectura = new List<ZXing.BarcodeFormat>() { BarcodeFormat.QR_CODE, BarcodeFormat.CODE_128, BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.CODE_39, BarcodeFormat.AZTEC, BarcodeFormat.PDF_417 };
            
            options.PossibleFormats = formatosLectura;
            var overlay = new ZXingDefaultOverlay
            {
                ShowFlashButton = true,
                TopText = "Coloque el código frente al dispositivo!",
                BottomText = "El proceso de lectura es automático...",
                Opacity = 0.75
            };

            // The flash button only turns the light on; a failure is shown as an alert instead of
            // ending the scan.
            overlay.FlashButtonClicked += async delegate (Button sender, EventArgs e)
            {
                try
                {
                    await Flashlight.TurnOnAsync();
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error Flash", ex.Message, "Ok");
                }
            };

            var zxing = new ZXingScannerPage(options, overlay)
            {
                Title = "Leyendo...",
                DefaultOverlayShowFlashButton = true,
                HasTorch = true,
            };

            var ingresoManual = new ToolbarItem { Text = "Ingreso Manual" };
            // Manual entry stops scanning and closes the scanner modal; txtCodigo is enabled
            // before the scanner opens, so the user can type the code afterwards.
            ingresoManual.Clicked += async (sender, e) =>
            {
                zxing.IsScanning = false;
                await DisplayAlert("Ingreso Manual", "Por favor ingrese el código manualmente", "Ok");
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.Navigation.PopModalAsync(); //No olvidar
                });

            };
            if (Device.RuntimePlatform != "iOS")
            {
                var toolbarBackButton = new ToolbarItem { IconImageSource = "FENRAVEX_1.jpeg" };
                zxing.ToolbarItems.Add(toolbarBackButton);
            }
            zxing.ToolbarItems.Add(ingresoManual);
            txtCodigo.IsEnabled = true;
            // Scanning is stopped first so the same code is not reported again while the modal is
            // closing.
            zxing.OnScanResult += (result) =>
            {
                // Parar analisis...
                zxing.IsScanning = false;
                zxing.AutoFocus();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    lblLocalidad.Text = actualUser.DescLocation;
                    zxing.IsScanning = false;
                    zxing.AutoFocus(0, 500);
                    // The modal is popped before the fields are filled, so the alerts and focus
                    // changes that follow happen on this page rather than over the scanner.
                    await Application.Current.MainPage.Navigation.PopModalAsync(); //No olvidar
                    if (string.IsNullOrEmpty(result.Text))
                    {
                        txtCodigo.Text = "";
                        txtCodigo.Placeholder = "Ingrese manualmente el código";
                        txtCodigo.IsEnabled = true;

                        // The alert's answer is not read; either button leads on to a required
                        // photo, and TomarFoto with an empty name builds one from the user id,
                        // _NP_ and the time.
                        await DisplayAlert("Código no se pudo leer", "Tome la foto e ingrese el código manualmente", "Ok", "No");
                        await TomarFoto("", 0);


                        imgCaptura.IsVisible = true;
                        PanelDatos.IsVisible = true;
                        st1.IsVisible = true;
                        st2.IsVisible = true;
                        this.txtContenedor.Focus();

                    }
                    else
                    {
                        txtCodigo.Text = result.Text ?? "";
                      //Desactivar txtCodigo, solo para lectura...
                        txtCodigo.IsEnabled = false;

                        Xamarin.Essentials.Vibration.Vibrate(200);
                        imgCaptura.IsVisible = true;
                        PanelDatos.IsVisible = true;

                        if (txtContenedor.Text != "")
                        {
                            this.txtContenedor.Focus();
                        }
                        else
                        {
                            this.txtRemarks.Focus();
                        }


                    }
                });
            };
            // The push is not awaited, so IniciarScan returns as soon as the modal starts opening,
            // and the result handler does the rest.
            Application.Current.MainPage.Navigation.PushModalAsync(
               new NavigationPage(zxing)
               {                   
                   BarTextColor = Color.White,
                   BarBackgroundColor = Color.CadetBlue
               }, true); //No olvidar
        }
        /// <summary>
        /// Takes the seal photo before scanning, named from the user id and the current time, then
        /// tries to read the code; an unread code leaves txtCodigo open for typing, while a read
        /// one locks it.
        /// </summary>
        private async void btnScanear_Clicked(object sender, EventArgs e)
        {
            // For example, user 7 gives "7_" followed by the year, month, day, hour, minute and
            // second digits.
            string cadenaDatosHora = actualUser.Id.ToString() + "_" + DateTime.Now.ToString("yyyMMddHHmmss");

            await TomarFoto(cadenaDatosHora, 0);
            // Scanner opens its own camera view after the photo and gets the checkbox state for
            // the torch.
            string resultado = await Scanner(FlagFlashLight);
            if (string.IsNullOrEmpty(resultado))
            {
                txtCodigo.Text = "";
                txtCodigo.Placeholder = "Ingrese manualmente el código";
                txtCodigo.IsEnabled = true;

                // Unlike the modal scanner path, no extra photo is taken here, because the seal
                // photo was already taken above.
                await DisplayAlert("Código no se pudo leer", "Ingrese el código manualmente", "Ok", "No");

                imgCaptura.IsVisible = true;
                PanelDatos.IsVisible = true;
                st1.IsVisible = true;
                st2.IsVisible = true;
                this.txtContenedor.Focus();

            }
            else
            {
                txtCodigo.Text = resultado;
                //Desactivar txtCodigo, solo para lectura...
                txtCodigo.IsEnabled = false;

                Xamarin.Essentials.Vibration.Vibrate(200);
                imgCaptura.IsVisible = true;
                PanelDatos.IsVisible = true;

                if (txtContenedor.Text != "")
                {
                    this.txtContenedor.Focus();
                }
                else
                {
                    this.txtRemarks.Focus();
                }


            }
            // Whatever the outcome, the photo, the data panel and both rows st1 and st2 end up
            // visible, so the extra-photo controls appear after any scan.
            st1.IsVisible = true;
            st2.IsVisible = true;
            imgCaptura.IsVisible = true;
            PanelDatos.IsVisible = true;
        }
       
        /// <summary>
        /// Returns the decoded text, or an empty string when neither the normal nor the inverted
        /// scan gives a result; every exit path calls Stop so the refocus timer ends.
        /// </summary>
        public async Task<string> Scanner(bool flashOn)
        {
            cancelTimer = new CancellationTokenSource();
            // Initializes a new instance of the MobileBarcodeScanner class.
            MobileBarcodeScanner scanner = new MobileBarcodeScanner();
            scanner.TopText = "Coloque el código frente al dispositivo!";
            scanner.BottomText = "El proceso de lectura es automático...";

            Result result = null;
            // The timer closure captures this source rather than the field, so a later Stop that
            // replaces cancelTimer still cancels the token this timer checks.
            CancellationTokenSource cts = cancelTimer;
            // Every two seconds, while no result is set, the camera is refocused and the torch is
            // turned on if requested; returning false stops the timer.
            Device.StartTimer(new TimeSpan(0, 0, 0, 2, 0), () =>
            {
                if (cts.IsCancellationRequested)
                {
                    return false;
                }

                // result is assigned only when a Scan call completes, so until then each tick
                // refocuses.
                if (result == null)
                {
                    scanner.AutoFocus();
                    if (flashOn)
                    {
                        scanner.Torch(true);
                    }

                    return true;
                }

                return false;
            });

            // A null result means no code was read, which leads on to the second, inverted
            // attempt.
            result = await scanner.Scan();
            if (result != null)
            {
                await Stop();
                return result.Text;
            }
            // The second attempt opens a new camera view, so a user who closes the first one sees
            // the scanner again.
            result = await LeerInvertido();//PARA INVERTIRLA
            if (result != null)
            {
                await Stop();
                return result.Text;
            }

            await Stop();
            return string.Empty;
        }

        /// <summary>
        /// Interlocked.Exchange installs a fresh source and returns the previous one, which is then
        /// cancelled; the next timer tick sees the cancellation and returns false. A second call
        /// only cancels a source that no timer is watching.
        /// </summary>
        private async Task Stop()
        {
            await Task.Run(() =>
            {
                // Cancel the old cancelTimer
                Interlocked.Exchange(ref cancelTimer, new CancellationTokenSource())
                    .Cancel();
            });
        }

        private void FlashLight_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Read only when btnScanear_Clicked starts a scan; changing it mid-scan does not
            // affect the running timer, which holds its own copy.
            FlagFlashLight = e.Value;
        }
        /// <summary>
        /// lblRutaImagen holds the seal photo path after TomarFoto fills slot 0; the checks skip
        /// the placeholder image name, empty text and three dots.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            var rutaFoto = lblRutaImagen.Text;
            if (!rutaFoto.Contains("ic_image") && rutaFoto != "" && rutaFoto != "...")
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser,rutaFoto));
            }

        }
        /// <summary>
        /// Extra photos are opened from their path fields; a null, empty or placeholder path does
        /// nothing.
        /// </summary>
        private async void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            var rutaFoto = fotoUno;
            if (!string.IsNullOrEmpty(rutaFoto) && !rutaFoto.Contains("ic_image") && rutaFoto != "")
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser, rutaFoto));
            }
        }
        /// <summary>
        /// Same checks as the first slot, applied to the second photo.
        /// </summary>
        private async void TapGestureRecognizer_Tapped_2(object sender, EventArgs e)
        {
            var rutaFoto = fotoDos;
            if (!string.IsNullOrEmpty(rutaFoto) && !rutaFoto.Contains("ic_image") && rutaFoto != "")
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser, rutaFoto));
            }
        }
        /// <summary>
        /// Same checks as the first slot, applied to the third photo.
        /// </summary>
        private async void TapGestureRecognizer_Tapped_3(object sender, EventArgs e)
        {
            var rutaFoto = fotoTres;
            if (!string.IsNullOrEmpty(rutaFoto) && !rutaFoto.Contains("ic_image") && rutaFoto != "")
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser, rutaFoto));
            }
        }

        /// <summary>
        /// Clears only the last filled slot by checking from three down to one and stopping at the
        /// first non-empty path, so repeated presses remove photos in reverse order and never touch
        /// the seal photo. Example: with slots one and two filled, i=3 finds nothing, i=2 clears
        /// fotoDos, and the loop ends.
        /// </summary>
        private void BtnDelFoto_Clicked(object sender, EventArgs e)
        {
            bool Deleted = false;
            for (int i = 3; i > 0  && !Deleted; i--)
            {
                switch (i)
                {
                    case 3:
                        if (!string.IsNullOrEmpty(this.fotoTres))
                        {
                            Deleted = true;
                            fotoTres = null;
                            imgF3 = null;
                            // The placeholder name shows the empty image again and is also what
                            // the tap handlers reject.
                            imgFoto3.Source = "ic_image";
                        }
                        break;
                    case 2:
                        if (!string.IsNullOrEmpty(this.fotoDos))
                        {
                            Deleted = true;
                            fotoDos = null;
                            imgF2 = null;
                            imgFoto2.Source = "ic_image";
                        }
                        break;
                    case 1:
                        if (!string.IsNullOrEmpty(this.fotoUno))
                        {
                            Deleted = true;
                            fotoUno = null;
                            imgF1 = null;
                            imgFoto1.Source = "ic_image";
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Takes a photo named after the code, asking again until one is taken. Slot 0 is the seal photo, shown in
        /// imgCaptura with its path in lblRutaImagen; slots 1 to 3 are the extra photos.
        /// </summary>
        private async Task TomarFoto(string codeBar, int indexFoto = 0)
        {
            // An empty name, as passed from the scanner page path, is replaced by the user id,
            // _NP_ and a timestamp.
            if (codeBar == "")
            {
                codeBar = actualUser.Id.ToString() + "_NP_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
            // Without camera support the method returns without storing a photo, so the slot stays
            // empty.
            if (!CrossMedia.Current.IsTakePhotoSupported)
            {
                await DisplayAlert("Error", "Su dispositivo no soporta tomar fotos", "Ok");
                return;
            }
            var opciones = new StoreCameraMediaOptions { PhotoSize = PhotoSize.Small, Directory = "appFenravexMedia", Name = codeBar + ".jpg" };
            MediaFile capturedImage;
            // TakePhotoAsync returns null when the user cancels the camera, so this loop keeps
            // reopening it; the method only continues once a photo is taken.
            while ((capturedImage = await CrossMedia.Current.TakePhotoAsync(opciones)) == null)
            {
                await DisplayAlert("Tome la foto", "Esta foto es necesaria para el ingreso manual.", "Ok");
            }
            // An index outside 0 to 3 drops the photo without storing it.
            switch (indexFoto)
            {
                case 0:
                    fotoSello = capturedImage.Path;
                    imgCaptura.Source = fotoSello;
                    lblRutaImagen.Text = fotoSello;
                    break;
                case 1:
                    imgF1 = capturedImage;
                    fotoUno = capturedImage.Path;
                    imgFoto1.Source = fotoUno;
                    break;
                case 2:
                    imgF2 = capturedImage;
                    fotoDos = capturedImage.Path;
                    imgFoto2.Source = fotoDos;
                    break;
                case 3:
                    imgF3 = capturedImage;
                    fotoTres = capturedImage.Path;
                    imgFoto3.Source = fotoTres;
                    break;
            }
        }

        /// <summary>
        /// A second scan that also tries the code inverted, light on dark.
        /// </summary>
        private Task<Result> LeerInvertido()
        {
            // Only TryHarder and TryInverted are set, so the formats are left at the library
            // default rather than the list used in IniciarScan.
            return new MobileBarcodeScanner().Scan(new MobileBarcodeScanningOptions { TryHarder = true, TryInverted = true });
        }

        /// <summary>
        /// Fills the first empty photo slot of three; once all are taken it says so.
        /// </summary>
        private async void BtnAddFoto_Clicked(object sender, EventArgs e)
        {
            // Names are the user id and the current code plus _F1 to _F3, for example user 7 with
            // code ABC gives 7_ABC_F2; if the code is still empty the name is just the id, an
            // underscore and the suffix.
            string nombreImagen = actualUser.Id.ToString() + "_" + txtCodigo.Text;
            if (string.IsNullOrEmpty(fotoUno))
            {
                await TomarFoto(nombreImagen + "_F1", 1);
            }
            else if (string.IsNullOrEmpty(fotoDos))
            {
                await TomarFoto(nombreImagen + "_F2", 2);
            }
            else if (string.IsNullOrEmpty(fotoTres))
            {
                await TomarFoto(nombreImagen + "_F3", 3);
            }
            else
            {
                await DisplayAlert("Fotos completas", "Usted ya capturó 3 fotos de respaldo.", "Aceptar");
            }
        }

        /// <summary>
        /// Keeps the capture offline as pending (sent by the next sync) and goes back to the history.
        /// </summary>
        private async void BtnGuardar_Clicked(object sender, EventArgs e)
        {
            // Code and container number are required, while remarks default to N/A, so a saved
            // capture never has empty remarks.
            if (String.IsNullOrEmpty(txtCodigo.Text))
            {
                await DisplayAlert("Faltan datos", "Debe capturar un código o ingresarlo manualmente.", "Aceptar");
                return;
            }
            if (String.IsNullOrEmpty(txtContenedor.Text))
            {
                await DisplayAlert("Faltan datos", "Debe ingresar el Número de Contenedor o Guía.", "Aceptar");
                return;
            }
            if (String.IsNullOrEmpty(txtRemarks.Text))
            {
                txtRemarks.Text = "N/A";
            }
            // FlagEnviado 0 marks the capture as unsent and IsVisible 1 keeps it listed; unused
            // photo slots are stored as null or empty paths.
            CaptureRepository.Instancia.AddCaptureObj(new Capture
            {
                IdUser = actualUser.Id,
                IdSupervisor = actualUser.Idsupervisor,
                PrimaryNumber = txtCodigo.Text,
                ContainerNumber = txtContenedor.Text,
                Remarks = txtRemarks.Text,
                FotoSello = fotoSello,
                Location = actualUser.Location,
                DescLocation = actualUser.DescLocation,
                Fecha = DateTime.Now,
                FlagEnviado = 0,
                IsVisible = 1,
                Foto1 = fotoUno,
                Foto2 = fotoDos,
                Foto3 = fotoTres
            });
            // Every modal, including this page and any scanner pages, is popped without animation
            // before the options page is pushed, so back navigation cannot return to the filled
            // form.
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync(false);
            }
            await Application.Current.MainPage.Navigation.PushModalAsync(new OptionsPage(actualUser));
        }
    }
}
