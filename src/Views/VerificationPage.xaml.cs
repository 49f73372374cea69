/*
 * Runs one seal check for the signed-in user: the user scans or types a seal code, the server
 * looks it up, the user takes photos, and the page reports the result in a multipart post.
 * IniciarScan shows a modal scanner. A successful read fills txtCodigo and awaits
 * ConsultarSelloAlServer, which first checks connectivity through ConectadoAlServidor and
 * VerificaConexionServer. It then sets actualCapture to the server's record, or to one built from
 * the form when nothing is found or the lookup throws. TomarFoto and CapturarPantalla store photo
 * paths, MediaFiles and streams in fields, and ReportaWarning later reads them. ReportaWarning
 * dereferences actualCapture, so a lookup must reach the server before any report is sent.
 */
using appFenravexSealCheck.Class;
using appFenravexSealCheck.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.IO;
using System.Collections.Generic;

using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using System.Net.Http;
using System.Threading;

namespace appFenravexSealCheck.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VerificationPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor. Its Id, Idsupervisor, Location and DescLocation are copied
        /// into every capture and report.
        /// </summary>
        public User actualUser;
        /// <summary>
        /// Assigned by ConsultarSelloAlServer whenever the server is reachable, whether the seal is
        /// found, missing or the lookup throws. ReportaWarning reads it directly, so it must be set
        /// before a report.
        /// </summary>
        public Capture actualCapture;
        /// <summary>
        /// The two location strings are only copied into captures built locally. nroContenedor
        /// holds the container number passed to the constructor.
        /// </summary>
        private string myLocation, descLocation, nroContenedor;
        /// <summary>
        /// Local or server paths of the photos. ReportaWarning treats a non-null fotoSello or
        /// fotoNovedad as the signal to attach that file.
        /// </summary>
        private String fotoUno,fotoDos,fotoTres,fotoNovedad,fotoSello;
        /// <summary>
        /// MediaFiles from TomarFoto. ReportaWarning opens a new stream on imgSello when it
        /// attaches the seal photo.
        /// </summary>
        private MediaFile imgSello, imgF1, imgF2, imgF3;
        /// <summary>
        /// flagEncontrado is reset by each lookup and read by ReportaWarning. flagIngresoManual is
        /// true after the manual-entry button and false after a successful scan.
        /// </summary>
        private bool flagEncontrado, flagIngresoManual, flagHayCambios, flagHayCambiosNovedad;
        /// <summary>
        /// stream holds the last screenshot and streamSello the last seal photo. Each is disposed
        /// before it is replaced.
        /// </summary>
        private Stream stream, streamSello;
        private Boolean FlagFlashLight;
        private CancellationTokenSource cancelTimer;
        /// <summary>
        /// Any NumContenedor other than "" locks the container field with that value. Null is also
        /// different from "", so null disables the field too, with empty text.
        /// </summary>
        public VerificationPage(User user, String NumContenedor)
        {
            InitializeComponent();
            imgCaptura.Source = "ic_image";
            imgFoto1.Source = "ic_image";
            imgFoto2.Source = "ic_image";
            imgFoto3.Source = "ic_image";
            flagHayCambios=false;
            flagHayCambiosNovedad=false;
            // Lets the XAML bindings read the user's properties directly.
            BindingContext = user;
            actualUser = user;
            txtContenedor.IsEnabled=true;
            if(NumContenedor!="")
            {
                nroContenedor=NumContenedor;
                txtContenedor.Text = NumContenedor;
                txtContenedor.IsEnabled=false;
            }
            // Username and NombreRol are dereferenced, so both must be non-null.
            lblNombreUser.Text = actualUser.Username.ToString();
            lblNombreRol.Text = actualUser.NombreRol.ToString()+" [VERIFICACION de DATOS]";
            if (Application.Current.Properties.ContainsKey("PathPhotoUsers"))
            {
                // The stored prefix and the photo name are joined by plain concatenation, so the
                // prefix must end with its own separator. For example, "/photos/" plus "u1.jpg"
                // gives "/photos/u1.jpg".
                imgUser.Source = Application.Current.Properties["PathPhotoUsers"].ToString()+user.Foto; //Cargar Foto de Usuario
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing limits the handler to while the
            // page is shown. It also keeps the static event from holding the page after it is
            // hidden.
            DeviceDisplay.MainDisplayInfoChanged += DeviceDisplay_MainDisplayInfoChanged;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            DeviceDisplay.MainDisplayInfoChanged -= DeviceDisplay_MainDisplayInfoChanged;
        }

        void DeviceDisplay_MainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            var height = e.DisplayInfo.Height;
            var orientation = e.DisplayInfo.Orientation;
        }

        /// <summary>
        /// Builds the scanner, attaches its toolbar items and result handler, then pushes it
        /// modally without awaiting. The method returns at once, and the outcome arrives later
        /// through OnScanResult or the manual-entry button.
        /// </summary>
        void IniciarScan()
        {
            ZXingScannerPage scanPage;
            // TryHarder trades speed for better recognition. The back camera is used and rotation
            // is off.
            var options = new MobileBarcodeScanningOptions
            {
                AutoRotate = false,
                UseFrontCameraIfAvailable = false,
                TryHarder = true
            };

            // Only these seven formats are decoded. A code in any other format is never reported.
            options.PossibleFormats = new List<ZXing.BarcodeFormat>
            {
                ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.EAN_13,
                ZXing.BarcodeFormat.EAN_8, ZXing.BarcodeFormat.CODE_39, ZXing.BarcodeFormat.AZTEC,
                ZXing.BarcodeFormat.PDF_417
            };
            var overlay = new ZXingDefaultOverlay
            {
                ShowFlashButton = false,
                TopText = "Coloque el código frente al dispositivo!",
                BottomText = "El proceso de lectura es automático",
                Opacity = 0.75
            };

            scanPage = new ZXingScannerPage(options, customOverlay: overlay)
            {
                Title = "Leyendo...",
                DefaultOverlayShowFlashButton = false,
                HasTorch =true
            };

            // The flash item is added only on platforms other than iOS.
            if (Device.RuntimePlatform != "iOS")
            {
                ToolbarItem toggleFlashLight = new ToolbarItem
                {
                    IconImageSource = "FENRAVEX_1.jpeg"
                };

                scanPage.ToolbarItems.Add(toggleFlashLight);
            }
            ToolbarItem ingresoManual = new ToolbarItem
            {
                Text = "Ingreso Manual"
            };
            // Manual entry shows the data panel and focuses the code box without any server
            // lookup, so actualCapture keeps whatever an earlier lookup left. The modal is popped
            // on the main thread after the alert closes.
            ingresoManual.Clicked += async (sender, e) =>
            {
                scanPage.IsScanning = false;
                await DisplayAlert("Ingreso Manual", "Por favor ingrese el código manualmente", "Ok");
                imgCaptura.IsVisible = true;
                PanelDatos.IsVisible = true;
                flagIngresoManual = true;
                txtCodigo.Focus();
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.Navigation.PopModalAsync();
                });
            };
            scanPage.ToolbarItems.Add(ingresoManual);
            
            // A successful scan disables txtCodigo, so it is enabled again here before each new
            // scan.
            txtCodigo.IsEnabled = true;

            MobileBarcodeScanner scanner = new MobileBarcodeScanner();
            scanner.Torch(true);
            scanner.AutoFocus();
            // The result can arrive off the UI thread, so every UI update and navigation below is
            // marshalled to the main thread.
            scanPage.OnScanResult += async (result) =>
            {
                scanPage.IsScanning = false;

                Device.BeginInvokeOnMainThread(async() =>
                {
                    if (string.IsNullOrEmpty(result.Text))
                    {
                        scanPage.Title = result.Text;
                    }

                    scanPage.IsScanning = false;

                    // The scanner is popped first so that the following alerts and focus changes
                    // apply to this page.
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                    // With an empty result the user chooses manual entry, which opens the panel
                    // and container field, or gives up and leaves the panel as it was.
                    if (string.IsNullOrEmpty(result.Text))
                    {
                        var answer = await DisplayAlert("Código no se pudo leer", "¿Desea ingresar el código manualmente?", "Si", "No");
                        if (answer)
                        {
                            imgCaptura.IsVisible = true;
                            PanelDatos.IsVisible = true;
                            txtContenedor.IsEnabled = true;
                            txtContenedor.Focus();
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // The lookup is awaited before txtCodigo is disabled and focus moves,
                        // because ConsultarSelloAlServer reads txtCodigo.Text.
                        Vibration.Vibrate(200);
                        txtCodigo.Text = result.Text;
                        flagIngresoManual = false;
                        await ConsultarSelloAlServer();

                        txtCodigo.IsEnabled = false;
                        imgCaptura.IsVisible = true;
                        PanelDatos.IsVisible = true;
                        // Focus goes to the container field only if the constructor left it
                        // editable; otherwise it goes to the remarks.
                        if (txtContenedor.IsEnabled)
                        {
                            txtContenedor.Focus();
                        }
                        else
                        {
                            txtRemarks.Focus();
                        }
                    }
                });
            };
            // Wrapping the scanner in a NavigationPage gives it a bar for the title, colours and
            // toolbar items.
            var NP = new NavigationPage(scanPage)
            {
                BarTextColor = Xamarin.Forms.Color.White,
                BarBackgroundColor = Xamarin.Forms.Color.CadetBlue
            };

            Application.Current.MainPage.Navigation.PushModalAsync(NP, true); 
        }

        /// <summary>
        /// Shows a progress dialog with three 500 ms pauses around the server check. It returns
        /// true only when the server check succeeded and the device also reports Internet access,
        /// which is checked after the dialog closes.
        /// </summary>
        async Task<bool> ConectadoAlServidor()
        {
            bool Conectado = false;
            using (IProgressDialog dialog = UserDialogs.Instance.Progress(title: "Conectando..."))
            {
                await Task.Delay(500);
                dialog.PercentComplete = 50;
                Conectado = await VerificaConexionServer();
                await Task.Delay(500);
                dialog.PercentComplete = 100;
                await Task.Delay(500);
            }
            if ((Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet) && Conectado == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        async Task<bool> VerificaConexionServer()
        {
            int Contador = 0;
            CaptureManager manager = new CaptureManager();
            // Contador goes 0, 1, 2, 3 and passes the check each time, so the server is asked up
            // to four times. There is no pause between attempts, and the first "OK" ends the loop.
            while (Contador <= 3)
            {
                Contador++;
                string result = await manager.VerificaConexionServer();
                if (result == "OK") { return true; }
            }
            return false;
        }

        async Task ConsultarSelloAlServer()
        {
            // Cleared first, so any path that does not set it, including no connection or a
            // throwing lookup, leaves the seal marked as not found.
            flagEncontrado = false;
            if (await ConectadoAlServidor())
            {
                // Relative photo paths from the server are joined to this prefix to make loadable
                // sources.
                string baseURI="https://sealcheck.example/SEALCHECK/api/";
                // Copies the current remarks into actualUser before the call, since GetSelloInfo
                // receives the user object.
                actualUser.Remarks=txtRemarks.Text;
                using (IProgressDialog dialog = UserDialogs.Instance.Progress(title: "Recuperando datos"))
                {
                    try
                    {
                        dialog.PercentComplete = 10;
                        await Task.Delay(200);
                        CaptureManager manager = new CaptureManager();
                        await Task.Delay(200);
                        dialog.PercentComplete = 30;

                        var result = await manager.GetSelloInfo(txtCodigo.Text, actualUser);
                        // Only the first returned record is used; any others are ignored.
                        IList<Capture> captures = new List<Capture>(result);
                        if (captures.Count > 0)
                        {
                            Capture item = captures[0];
                            actualCapture=item;
                            // Both branches count the seal as found. A FlagEnviado of 0 shows the
                            // record's remarks and asks for a container; any other value loads its
                            // photos and remarks and a warning or match message.
                            if (actualCapture.FlagEnviado == 0)
                            {
                                lblRutaImagen.Text = actualCapture.Remarks;
                                lblLocalidad.Text = "Por favor, ingrese el número de Contenedor/Guía comprometido para registrar la gestión de verificación.";
                                flagEncontrado = true;
                            }
                            else
                            {
                                flagEncontrado =true;
                                if (!string.IsNullOrEmpty(item.FotoSello))
                                {
                                    imgCaptura.Source = baseURI+item.FotoSello;
                                }
                                if (!string.IsNullOrEmpty(item.Foto1))
                                {
                                    imgFoto1.Source = baseURI + item.Foto1;
                                    // Only Foto1's URL is kept in fotoUno; Foto2 and Foto3 are
                                    // only displayed.
                                    fotoUno= baseURI + item.Foto1;
                                }
                                if (!string.IsNullOrEmpty(item.Foto2))
                                {
                                    imgFoto2.Source = baseURI + item.Foto2;
                                }
                                if (!string.IsNullOrEmpty(item.Foto3))
                                {
                                    imgFoto3.Source = baseURI + item.Foto3;
                                }
                                if (!string.IsNullOrEmpty(item.Remarks))
                                {
                                    lblLocalidad.Text = item.Remarks;
                                }
                                // "REPORTADO" anywhere in the remarks marks a reported seal; null
                                // remarks show the normal found message.
                                if (item.Remarks?.IndexOf("REPORTADO") >= 0)
                                {
                                    lblRutaImagen.Text = "¡ATENCION! CODIGO REPORTADO";
                                }
                                else
                                {
                                    lblRutaImagen.Text = "CODIGO ENCONTRADO!, VERIFIQUE COINCIDENCIAS";
                                }
                            }
                            // The server record is restamped with the current user and supervisor,
                            // so a later report carries these ids.
                            actualCapture.IdUser = actualUser.Id;
                            actualCapture.IdSupervisor = actualUser.Idsupervisor;
                        }
                        else
                        {
                            // Not found: a fresh capture is built from the form fields and any
                            // photo paths taken so far, so ReportaWarning has a record to send.
                            flagEncontrado = false;
                            lblRutaImagen.Text = "Este código NO EXISTE en el Sistema.";
                            lblLocalidad.Text = "Por favor, ingrese el número de Contenedor/Guía comprometido para registrar la gestión de verificación.";
                            Capture item = new Capture { FlagEnviado = 0 };
                            item.PrimaryNumber = txtCodigo.Text;
                            item.ReplacedPrimaryNumber = "";
                            item.ContainerNumber = txtContenedor.Text;
                            item.Remarks = txtRemarks.Text;
                            item.FotoSello = "";
                            item.Location = myLocation;
                            item.DescLocation = descLocation;
                            item.Fecha = DateTime.Now;
                            item.IdUser = actualUser.Id;
                            item.IdSupervisor = actualUser.Idsupervisor;
                            item.FlagEnviado = 0;
                            item.IsVisible = 1;
                            item.Foto1 = fotoUno;
                            item.Foto2 = fotoDos;
                            item.Foto3 = fotoTres;
                            actualCapture=item;
                        }
                    }
                    catch (Exception ex)
                    {
                        lblRutaImagen.Text = ex.Message;
                        lblLocalidad.Text = "Por favor, ingrese el número de Contenedor/Guía comprometido para registrar la gestión de verificación.";
                        // This builds the same record as the not-found branch, with the exception
                        // text shown instead. When the lookup call itself throws, flagEncontrado
                        // stays false and ReportaWarning will prefix the remarks.
                        Capture item = new Capture();
                        item.PrimaryNumber = txtCodigo.Text;
                        item.ReplacedPrimaryNumber = "";
                        item.ContainerNumber = txtContenedor.Text;
                        item.Remarks = txtRemarks.Text;
                        item.Location = myLocation;
                        item.DescLocation = descLocation;
                        item.Fecha = DateTime.Now;
                        item.IdUser = actualUser.Id;
                        item.IdSupervisor = actualUser.Idsupervisor;
                        item.FlagEnviado = 0;
                        item.IsVisible = 1;
                        item.Foto1 = fotoUno;
                        item.Foto2 = fotoDos;
                        item.Foto3 = fotoTres;
                        actualCapture = item;
                    }
                    // The dialog finishes on every path through the try, whether the lookup
                    // succeeded or threw.
                    dialog.PercentComplete = 80;
                    await Task.Delay(200);
                    dialog.PercentComplete = 100;
                    await Task.Delay(200);
                }
            }
            else
            {
                // Without a connection actualCapture is left unchanged from any earlier lookup.
                flagEncontrado = false;
                await DisplayAlert("Conexión con Servidor", "Por favor reintente en breves segundos.", "Ok");
            }
        }

        private async Task TomarFoto(string codeBar,int indexFoto=0)
        {
            // An empty code is replaced by the user id, "_NP_" and a timestamp, for example
            // 7_NP_<yyyyMMdd_HHmmss>.
            if (codeBar == "")
            {
                codeBar = actualUser.Id.ToString() + "_NP_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
            // ".jpg" is always appended, so passing "X.jpg" gives "X.jpg.jpg".
            codeBar = codeBar + ".jpg";
            if (!CrossMedia.Current.IsTakePhotoSupported)
            {
                await DisplayAlert("Error", "Su dispositivo no soporta tomar fotos", "Ok");
                return;
            }
            var capturedImage = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                PhotoSize =  PhotoSize.Small,
                Directory = "appFenravexMedia",
                Name = codeBar
            });

            // Cancelling the camera returns null, which re-prompts. The loop ends only once a
            // photo is actually taken.
            while (capturedImage == null)
            {
                await DisplayAlert("Tome la foto", "Esta foto es necesaria para el ingreso manual.", "Ok");
                capturedImage = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    PhotoSize = PhotoSize.Small,
                    Directory = "appFenravexMedia",
                    Name = codeBar
                });
            }

            // Index 0 is the seal photo. Its path set here is what makes ReportaWarning attach it.
            if (indexFoto == 0)
            {
                imgSello = capturedImage;
                fotoSello = capturedImage.Path;
                streamSello?.Dispose();
                streamSello = capturedImage.GetStream();

            }
            else
            {
                // Indexes 1 to 3 fill the matching preview and path. Any other index drops the
                // photo.
                switch (indexFoto)
                {
                    case 1:
                        imgF1 = capturedImage;
                        // The preview shows the photo's file, so a double tap hands its path to the
                        // viewer and the upload stream is not consumed.
                        imgFoto1.Source = capturedImage.Path;
                        fotoUno = capturedImage.Path;
                        break;
                    case 2:
                        imgF2 = capturedImage;
                        imgFoto2.Source = capturedImage.Path;
                        fotoDos = capturedImage.Path;
                        break;
                    case 3:
                        imgF3 = capturedImage;
                        imgFoto3.Source = capturedImage.Path;
                        fotoTres = capturedImage.Path;
                        break;
                    default:
                        break;
                }
            }
        }

        private async Task CapturarPantalla()
        {
            try
            {
                // Keeps the screenshot stream for ReportaWarning, disposing the previous one, and
                // also writes it as a jpg under the app data directory.
                var capture = await Screenshot.CaptureAsync();
                var stream = await capture.OpenReadAsync();
                this.stream?.Dispose();
                this.stream=stream;
                // Named from the user id, "_WAR_" and a timestamp, matching the photo naming in
                // TomarFoto.
                var imgFileName = actualUser.Id.ToString() + "_WAR_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
                var path = Path.Combine(FileSystem.AppDataDirectory, imgFileName);

                byte[] bytes;
                using (var ms = new MemoryStream())
                {
                    // Copying leaves the kept stream at its end, which is why ReportaWarning
                    // rewinds it before attaching it.
                    stream.CopyTo(ms);
                    bytes= ms.ToArray();
                }
                File.WriteAllBytes(path, bytes);
                // Reached only on success. Any exception is swallowed, so fotoNovedad keeps its
                // previous value, possibly null, and then no screenshot is attached.
                fotoNovedad=path;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Envia un warning al servidor
        /// </summary>
        private async void ReportaWarning(string tipo="w")
        {
            // Holds the server's reply. Only the "CLOSE" type reads it afterwards.
            string mensaje = "";
            try
            {
                using (MultipartFormDataContent content = new MultipartFormDataContent {
                        {new StringContent("3"), "op"}
                    })
                {
                    // The capture's location is overwritten with the user's location before
                    // sending.
                    actualCapture.Location = actualUser.Location;
                    actualCapture.DescLocation = actualUser.DescLocation;
                    // The StartsWith check keeps repeated reports from stacking the prefix. The
                    // visible remarks are changed, so the sent text and the screen agree.
                    if (!flagEncontrado && !txtRemarks.Text.StartsWith("SELLO NO EXISTE"))
                    {
                        // Marks the remarks once when the seal was not found; this edits the
                        // visible text box.
                        txtRemarks.Text = "SELLO NO EXISTE " + txtRemarks.Text;
                    }
                    // ContainerNumber, PrimaryNumber, DescLocation and Location are dereferenced,
                    // so each must be non-null in actualCapture.
                    content.Add(new StringContent(actualCapture.IdUser.ToString()), "i");
                    content.Add(new StringContent(actualCapture.ContainerNumber.ToString()), "j");
                    content.Add(new StringContent(actualCapture.PrimaryNumber.ToString()), "p");
                    content.Add(new StringContent(actualCapture.DescLocation.ToString()), "a");
                    //Añadimos como contenido la fecha de registro
                    var registerDate = DateTime.Now;
                    // Sent as local time in 24-hour text.
                    content.Add(new StringContent(registerDate.ToString("yyyy-MM-dd HH:mm:ss")), "d");
                    content.Add(new StringContent(txtRemarks.Text), "u");
                    //Añadimos como contenido la ubicación del último punto capturado
                    content.Add(new StringContent(actualCapture.Location.ToString()), "l");
                    // Sends the container box's current text as well as the capture's
                    // ContainerNumber.
                    content.Add(new StringContent(txtContenedor.Text), "js");
                    content.Add(new StringContent(tipo), "w");
                    // The supervisor id is sent only when it is positive.
                    if (actualCapture.IdSupervisor > 0)
                    {
                        content.Add(new StringContent(actualCapture.IdSupervisor.ToString()), "ic");
                    }

                    // "CLOSE" sends no files. Other types attach the seal photo if one was taken,
                    // and the screenshot only when the type is not "OK".
                    if (tipo != "CLOSE")
                    {
                        if (fotoSello != null)
                        {
                            content.Add(new StreamContent(imgSello.GetStream()), "\"fotoSello\"", "\"" + imgSello.Path + "\"");
                        }

                        if (tipo != "OK" && fotoNovedad != null)
                        {
                            // Rewinds the screenshot stream, which CapturarPantalla left at its
                            // end.
                            stream.Position = 0;
                            content.Add(CreateFileContent(stream, fotoNovedad, "image/jpeg", "fotoNovedad"));
                        }
                    }

                    using (var client = new HttpClient())
                    {
                        // The endpoint passes through Helpers.ServerSetting.Address before the
                        // post.
                        var requestUri = Helpers.ServerSetting.Address("https://www.sealcheck.example/SEALCHECK/api/CaptureAPI.php");
                        var response = await client.PostAsync(requestUri, content);
                        mensaje = await response.Content.ReadAsStringAsync();
                        // Only "CLOSE" shows the reply; replies to other types are discarded.
                        if (tipo == "CLOSE")
                        {
                            lblRutaImagen.Text = mensaje;
                            // A reply containing "ERROR" is prefixed to the remarks before the
                            // alert, so the follow-up report carries it.
                            if(mensaje.Contains("ERROR"))
                            {
                                txtRemarks.Text = mensaje+" "+txtRemarks.Text;
                            }
                            await DisplayAlert("Resultado Validación", mensaje, "Ok");
                            if (mensaje.Contains("ERROR")) {
                                using (IProgressDialog dialog = UserDialogs.Instance.Progress(title: "Analizando"))
                                {
                                    // The screenshot is saved before the second report is sent;
                                    // ReportaWarning is async void and not awaited, so the
                                    // one-second delays space it and the dialog progress.
                                    await CapturarPantalla();
                                    await Task.Delay(1000);
                                    dialog.PercentComplete = 50;
                                    // Type "x" is neither "CLOSE" nor "OK", so this second post
                                    // attaches the seal photo if one was taken and the screenshot
                                    // just saved.
                                    ReportaWarning("x");
                                    await Task.Delay(1000);
                                    dialog.PercentComplete = 100;
                                    await Task.Delay(1000);
                                }
                            }

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or sending, including a null field above, ends in
                // this one alert and nothing is retried.
                await DisplayAlert("Fallo de comunicación", "Problema de comunicación con el servidor [" + ex.Message + "]. Intente verificar en unos segundos!", "Ok");
            }
        }
    }
}
