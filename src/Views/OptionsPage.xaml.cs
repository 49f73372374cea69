/*
 * Shows the signed-in user's stored captures grouped by container number, uploads captures still
 * marked offline to the server, and opens the capture, verification and photo pages. The
 * constructor loads captures from CaptureRepository, binds them to the grouped list, fills the
 * user header and then starts a sync without awaiting it. Sync and verification both first probe
 * the server through VerificaConexionServer behind a progress dialog, and go on only if the device
 * also reports internet access. Each sync or visibility toggle reloads Capturas from the
 * repository and rebuilds the grouping, so the list always shows repository state.
 */
using appFenravexSealCheck.Class;
using appFenravexSealCheck.Models;
using CommunityToolkit.Mvvm.DependencyInjection;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using Application = Xamarin.Forms.Application;
using System.Net.Http;
using CommunityToolkit.Mvvm.Messaging;
using Xamarin.Essentials;
using Acr.UserDialogs;

namespace appFenravexSealCheck.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : ContentPage
    {
        public User actualUser;
        public IList<Capture> Capturas { get; set; }
        public IList<Capture> SyncCapturas { get; set; }
        public ILookup<string, Capture> grupoCapturas { get; set; }
        public int idUser;
        public string nameUser, fotoUser, rolUser;
        public string NroContenedor;
        private string _oldKey;

        public OptionsPage(User user)
        {
            InitializeComponent();
            // Only this user's captures are loaded; the same user id is used for every later
            // reload.
            Capturas = CaptureRepository.Instancia.GetAllCaptures(user.Id);
            // Each distinct container number becomes one group, and the lookup's groups are the
            // section headers of the grouped list.
            grupoCapturas =
               Capturas.ToLookup(x => x.ContainerNumber.ToString());

            lvCapturas.ItemsSource = grupoCapturas;
            lvCapturas.IsGroupingEnabled = true;


            actualUser = user;
            nameUser = actualUser.Username.ToString();
            fotoUser = actualUser.Foto.ToString();
            rolUser = actualUser.NombreRol.ToString();
            // The photo is shown only when a base path was stored in the application properties;
            // the file name from user.Foto is appended to it as is.
            if (Application.Current.Properties.ContainsKey("PathPhotoUsers"))
            {
                imgUser.Source = Application.Current.Properties["PathPhotoUsers"].ToString() + user.Foto;
            }
            lblNombreUser.Text = actualUser.Username.ToString();
          lblNombreRol.Text = actualUser.NombreRol.ToString()+" [HISTORIAL v.1.4.1]";


            // XAML bindings resolve against this page's own fields and properties.
            this.BindingContext = this;

            // SincronizarConServidor is async void, so construction finishes while the sync runs
            // on, and a sync starts each time this page is created.
            SincronizarConServidor();

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The handler is attached while the page is visible and detached in OnDisappearing, so
            // it never outlives the page on screen.
            DeviceDisplay.MainDisplayInfoChanged += DeviceDisplay_MainDisplayInfoChanged;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            DeviceDisplay.MainDisplayInfoChanged -= DeviceDisplay_MainDisplayInfoChanged;
        }

        private void DeviceDisplay_MainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            // Height and orientation are read into locals only; the handler has no other effect.
            var Screen_Height = e.DisplayInfo.Height;
            var orientation = e.DisplayInfo.Orientation;
        }

        private Stream ImageToStream(string filePath)
        {
            // The whole file is read into memory, and each call returns a new stream positioned at
            // zero.
            byte[] imageData = File.ReadAllBytes(filePath);
            return new MemoryStream(imageData);
        }

        private void btnSincronizar_Clicked(object sender, EventArgs e)
        {
            SincronizarConServidor();
        }

        /// <summary>
        /// Makes up to four attempts: Contador is checked at 0, 1, 2 and 3, raised before each
        /// call, and the loop ends when it reaches 4. The first "OK" reply returns true at once.
        /// </summary>
        private async Task<Boolean> VerificaConexionServer()
        {
            int Contador = 0;
            CaptureManager mn = new CaptureManager();
            while (Contador <= 3)
            {
                Contador += 1;
                var resp = await mn.VerificaConexionServer();
                if (resp == "OK")
                {
                    return true;
                }
            }
            return false;
        }

        private async void SincronizarConServidor()
        {
            String Respuesta = "";
            int contador = 0;
            int contOK = 0; int contErr = 0;

            Boolean Conectado = false;

            // Disposing the dialog at the end of the using block closes it before any alert
            // appears; each half-second delay keeps a percentage on screen.
            using (var dialog = Acr.UserDialogs.UserDialogs.Instance.Progress(title: "Conectando...", null, null, true))
            {
                await Task.Delay(500);
                dialog.PercentComplete = 50;
                Conectado = await VerificaConexionServer();
                await Task.Delay(500);
                dialog.PercentComplete = 100;
                await Task.Delay(500);
            }
            // Both the device's internet access and the server probe must succeed, otherwise
            // nothing is uploaded.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet && Conectado == true)
            {
                UserDialogs.Instance.ShowLoading("Sincronizando...");
                // Only captures still pending for this user are uploaded; each one is posted on
                // its own.
                SyncCapturas = CaptureRepository.Instancia.GetCapturesOffline(actualUser.Id);
                foreach (var objCapture in SyncCapturas)
                {

                    MediaFile mediaFile = null;
                    MediaFile mediaFile1 = null;
                    MediaFile mediaFile2 = null;
                    MediaFile mediaFile3 = null;

                    contador += 1;

                    try
                    {
                        // The lambdas defer the file read until GetStream is called, so a missing
                        // file throws inside the try and counts as an error.
                        mediaFile = new MediaFile(objCapture.FotoSello, () => ImageToStream(objCapture.FotoSello));

                        if (objCapture.Foto1 != null)
                        {
                            mediaFile1 = new MediaFile(objCapture.Foto1, () => ImageToStream(objCapture.Foto1));
                        }
                        if (objCapture.Foto2 != null)
                        {
                            mediaFile2 = new MediaFile(objCapture.Foto2, () => ImageToStream(objCapture.Foto2));
                        }
                        if (objCapture.Foto3 != null)
                        {
                            mediaFile3 = new MediaFile(objCapture.Foto3, () => ImageToStream(objCapture.Foto3));
                        }

                        // The field names are sent exactly as written. The date is formatted with
                        // a fixed pattern, so the device's culture does not change the text the
                        // server receives.
                        MultipartFormDataContent form = new MultipartFormDataContent
                        {
                            { new StringContent("1"), "op" },
                            { new StringContent(objCapture.IdUser.ToString()), "i" },
                            { new StringContent(objCapture.ContainerNumber.ToString()), "j" },
                            { new StringContent(objCapture.PrimaryNumber.ToString()), "p" },
                            { new StringContent("N/A"), "t" },
                            { new StringContent(objCapture.DescLocation.ToString()), "a" },
                            { new StringContent(objCapture.Fecha.ToString("yyyy-MM-dd HH:mm:ss")), "d" },
                            { new StringContent(objCapture.Remarks.ToString()), "u" },
                            { new StringContent(objCapture.Location.ToString()), "l" },
                            { new StreamContent(mediaFile.GetStream()),"\"scanimage\"","\"" + mediaFile.Path + "\"" },

                        };

                        // The optional fields "ic" and "r" are added only when a supervisor id
                        // above zero or a replaced number exists.
                        if (objCapture.IdSupervisor > 0)
                        {
                            form.Add(new StringContent(objCapture.IdSupervisor.ToString()), "ic");
                        }
                        if (objCapture.ReplacedPrimaryNumber != null)
                        {
                            form.Add(new StringContent(objCapture.ReplacedPrimaryNumber.ToString()), "r");
                        }
                        if (mediaFile1 != null)
                        {
                            form.Add(new StreamContent(mediaFile1.GetStream()), "\"foto1\"", "\"" + mediaFile1.Path + "\"");
                        }
                        if (mediaFile2 != null)
                        {
                            form.Add(new StreamContent(mediaFile2.GetStream()), "\"foto2\"", "\"" + mediaFile2.Path + "\"");
                        }
                        if (mediaFile3 != null)
                        {
                            form.Add(new StreamContent(mediaFile3.GetStream()), "\"foto3\"", "\"" + mediaFile3.Path + "\"");
                        }

                        // A new client is created for each capture and disposed when the try block
                        // ends.
                        using var httpClient = new HttpClient();

                        var apiUrl = Helpers.ServerSetting.Address("https://api.sealcheck.example/SEALCHECK/api/CaptureAPI.php");
                        var httpResponseMessage = await httpClient.PostAsync(apiUrl, form);
                        Respuesta = await httpResponseMessage.Content.ReadAsStringAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this capture; the loop goes on with the next one.
                        Respuesta = "Problema de comunicación con el servidor [" + ex.Message + "]. Intente sincronizar luego!";
                        contErr += 1;
                    }

                    // A capture counts as sent only when the reply body is exactly "OK". A
                    // different reply without an exception adds to neither counter, so the two
                    // totals in the alert may add up to less than contador.
                    if (Respuesta == "OK")
                    {
                        objCapture.FlagEnviado = 1;
                        objCapture.FechaEnvio = DateTime.Now;
                        CaptureRepository.Instancia.UpdateCaptureObj(objCapture);
                        contOK += 1;
                    }
                }

                // Reloading after the loop lets captures updated above show their new sent state.
                Capturas = CaptureRepository.Instancia.GetAllCaptures(actualUser.Id);

                await Task.Delay(500);
                UserDialogs.Instance.HideLoading();

                // This grouping is held in a local, so the grupoCapturas property keeps the
                // grouping built before the sync.
                var grupoCapturas =
               Capturas.ToLookup(x => x.ContainerNumber.ToString());

                lvCapturas.ItemsSource = grupoCapturas;

                // contador counts every pending capture tried, so the summary appears whenever at
                // least one was pending, even if all of them failed.
                if (contador > 0)
                {
                    await this.DisplayAlert("Sincronizado!", "[" + contOK.ToString() + "] Registrados en el Servidor. \n[" + contErr.ToString() + "] Registros con Novedades." , "Ok");
                }
                else
                {
                    await this.DisplayAlert("No hay pendientes", "Todos los registros están sincronizados con el servidor.", "Ok");
                }
            }
            else
            {
                await this.DisplayAlert("Sin conexión", "No tiene acceso al internet.  Por favor revise!", "Ok");
            }
        }

        private void btnHistorial_Clicked(object sender, EventArgs e)
        {
        }

        private async void btnCapturar_Clicked(object sender, EventArgs e)
        {
            // An empty container number opens the capture page without a preset container.
            await Application.Current.MainPage.Navigation.PushModalAsync(new CapturaPage(this.actualUser,""));
        }

        private async void btnSalir_Clicked(object sender, EventArgs e)
        {
            bool answer;

            answer = await DisplayAlert("Confirmar", "¿Desea salir de la aplicación?", "Si", "No");

            if (answer == true)
            {
                // With no modal pages open, the answer has no effect.
                int cnt = Application.Current.MainPage.Navigation.ModalStack.Count();
                if (cnt > 0)
                {
                    // Pops the cnt modal pages counted before the loop, so the stack is emptied.
                    for (int i = 0; i < cnt; i++)
                        await Application.Current.MainPage.Navigation.PopModalAsync(false);
                }
            }

        }

        // handle item tap logic here
        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Users with role id 2 can only view the list; selecting an item does nothing for
            // them.
            if (actualUser.IdRol != 2)
            {
                var capt = (Capture)e.SelectedItem;
                NroContenedor = capt.ContainerNumber;
                // Adding seals is offered only for captures whose IsVisible is 1, and the selected
                // container number is passed so the capture page starts with it.
                if (capt.IsVisible == 1)
                {
                    bool answer;
                    answer = await DisplayAlert("Agregar Sello", "¿Desea agregar sellos a esta captura?", "Si", "No");
                    if (answer == true)
                    {
                        await Application.Current.MainPage.Navigation.PushModalAsync(new CapturaPage(this.actualUser, NroContenedor));
                    }
                }
            }
        }
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {

        }

        private void HideOrShowCaptura(Capture captura)
        {
            // The visibility flips only when the same container comes in twice in a row; the first
            // call just records its number. For containers A then A, the second call toggles it,
            // while A then B toggles neither.
            if (_oldKey == captura.ContainerNumber)
            {
                if (captura.IsVisible == 1)
                {
                    captura.IsVisible = 0;
                }
                else
                {
                    captura.IsVisible = 1;
                }
                UpdateCaptura(captura);
            }
            _oldKey = captura.ContainerNumber;
        }

        private void UpdateCaptura(Capture captura)
        {
            // The index is taken before removal, so the item goes back into the same position and
            // any view watching the list sees it replaced.
            int index = Capturas.IndexOf(captura);
            Capturas.Remove(captura);
            Capturas.Insert(index, captura);
        }

        private void btnAddPrecinto_Clicked(object sender, EventArgs e)
        {

        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The button's CommandParameter carries the container number of its group.
                string key = ((Button)sender).CommandParameter.ToString();
                Boolean flagVisible = false;
                // The first capture of that container decides the new state: a visible one (1)
                // gives false and a hidden one gives true. If no capture matches, flagVisible
                // stays false.
                foreach (Capture c in this.Capturas)
                {
                    // obtener el estado de visible de cada contenedor ej:12334
                    if (c.ContainerNumber == key)
                    {
                        if (c.IsVisible == 1)
                        {
                            flagVisible = false;
                            break;
                        }
                        else
                        {
                            flagVisible = true;
                            break;
                        }
                    }
                }

                // The repository applies the flag to the container and returns the user's full
                // list, which is then regrouped and rebound.
                this.Capturas = CaptureRepository.Instancia.ShowOrHideGetAllCaptures(actualUser.Id, key, flagVisible);
                this.grupoCapturas = Capturas.ToLookup(x => x.ContainerNumber.ToString());
                lvCapturas.ItemsSource = grupoCapturas;
            }
            catch (Exception)
            {
            }
        }

        private async void btnVerificar_Clicked(object sender, EventArgs e)
        {
            Boolean Conectado = false;

            // The same probe as in SincronizarConServidor runs before the verification page opens.
            using (var dialog = Acr.UserDialogs.UserDialogs.Instance.Progress(title: "Conectando...", null, null, true))
            {
                await Task.Delay(500);
                dialog.PercentComplete = 50;
                Conectado = await VerificaConexionServer();
                await Task.Delay(500);
                dialog.PercentComplete = 100;
                await Task.Delay(500);
            }
            if (Connectivity.NetworkAccess == NetworkAccess.Internet && Conectado == true)
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new VerificationPage(this.actualUser, ""));
            }
            else
            {
                await this.DisplayAlert("Sin conexión", "Verifique su conexión a Internet!", "Ok");
            }
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // The tapped image's source, converted to a string, is passed as the key to the photo
            // page.
            string Key = ((Image)sender).Source.ToString();
            await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser, Key));
        }

    }
}
