/*
 * Handles the seal verification page: scanning a barcode, checking the seal and container against
 * a server, taking photos, reporting incidents and refreshing the device location.
 * BtnVerificar_Clicked validates the input, may query the server, and compares container numbers.
 * It then sends a warning through ReportaWarning or a closing record through ReportaCierre, and
 * afterwards refreshes the location. The text-change handlers set flagHayCambios and
 * flagHayCambiosNovedad, which gate re-verification and re-reporting. Scanner and Stop share
 * cancelTimer: Scanner starts a torch timer tied to it, and Stop swaps it out and cancels it to
 * end that timer.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Net.Http;
using System.Net.Http.Headers;
using appFenravexSealCheck.Models;
using Acr.UserDialogs;
using System.Threading.Tasks;
using System.Threading;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Essentials;
using System.Linq;
using Newtonsoft.Json;
using ZXing;

namespace appFenravexSealCheck.Views
{
    public partial class VerificationPage : ContentPage
    {
        /// <summary>
        /// Sends the verification record to the server. The method is async void, so callers cannot
        /// await it; a failure, such as a null field or a network error, is shown in an alert. The
        /// "tipo" value goes out as field "w". Only "CLOSE" updates the UI and shows the server reply.
        /// </summary>
        async private void ReportaCierre(string tipo = "CLOSE")
        {
            // Holds the raw server reply. Only the "CLOSE" branch reads it, to show it in
            // lblRutaImagen, prefix it to the remarks and show it in an alert.
            string mensaje = "";
            try
            {
              // The capture record takes the user's last known location before the form is built,
              // because fields "l" and "a" are read from actualCapture and not from the user.
              actualCapture.Location = actualUser.Location;
              actualCapture.DescLocation = actualUser.DescLocation;

              // The StartsWith check keeps the prefix from stacking when this runs more than once
              // for the same remarks. A null txtRemarks.Text throws here and ends in the catch
              // alert.
              if (flagEncontrado == false && !txtRemarks.Text.StartsWith("SELLO NO EXISTE"))
              {
                    txtRemarks.Text = "SELLO NO EXISTE " + txtRemarks.Text;
              }

                // Builds the same field set as btnNovedad_Clicked, except that "w" comes from tipo
                // and no photo is attached. Any null property hit by ToString throws, and the
                // catch shows the communication alert.
                MultipartFormDataContent formData = new MultipartFormDataContent();
                formData.Add(new StringContent("3"), "op");
                formData.Add(new StringContent(actualCapture.IdUser.ToString()), "i");
                formData.Add(new StringContent(actualCapture.ContainerNumber.ToString()), "j");
                formData.Add(new StringContent(actualCapture.PrimaryNumber.ToString()), "p");
                formData.Add(new StringContent(actualCapture.DescLocation.ToString()), "a");
                // Uses device local time, zero-padded on a 24-hour clock.
                formData.Add(new StringContent(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), "d");
                formData.Add(new StringContent(txtRemarks.Text), "u");
                formData.Add(new StringContent(actualCapture.Location.ToString()), "l");
                formData.Add(new StringContent(txtContenedor.Text), "js");
                formData.Add(new StringContent(tipo), "w");

              // The supervisor id goes out only when it is positive, so 0 or a negative value
              // leaves "ic" out of the form.
              if (actualCapture.IdSupervisor > 0)
              { formData.Add(new StringContent(actualCapture.IdSupervisor.ToString()), "ic"); }
              
              // A new HttpClient is created for each call and disposed when the using block ends.
              using (HttpClient client = new HttpClient())

              {
                // The literal is passed to ServerSetting.Address, and the posted URL is whatever
                // that call returns.
                string url = Helpers.ServerSetting.Address("https://www.sealcheck.example/SEALCHECK/api/CaptureAPI.php");
                HttpResponseMessage response = await client.PostAsync(url, formData);
                mensaje = await response.Content.ReadAsStringAsync();

                // The comparison is case-sensitive, so "close" posts the record but skips every UI
                // step below.
                if (tipo.Equals("CLOSE"))
                    {
                    lblRutaImagen.Text = mensaje;

                    // "ERROR" is tested twice. The first test prefixes the reply to the remarks
                    // before the alert, and the second test captures the screen and sends warning
                    // "x" after the user dismisses it.
                    if (mensaje.Contains("ERROR"))
                    {
                        txtRemarks.Text = mensaje + " " + txtRemarks.Text;
                    }
                    await DisplayAlert("Resultado Validación", mensaje, "Ok");

                    if (mensaje.Contains("ERROR"))
                    {
                        using (var dialog = UserDialogs.Instance.Progress(title: "Analizando", null, null, true))
                        {
                            // The screen is captured before ReportaWarning is called, while the
                            // error text is already in the remarks.
                            await CapturarPantalla();
                            await Task.Delay(500);
                            dialog.PercentComplete = 50;
                            // ReportaWarning is called without await, so the fixed delays only
                            // pace the progress dialog and do not wait for its work.
                            ReportaWarning("x");
                            await Task.Delay(500);
                            dialog.PercentComplete = 100;
                            await Task.Delay(500);
                        }
                    }                   
                  }         
              }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fallo de comunicación", "Problema de comunicación con el servidor [" + ex.Message + "]. Intente verificar en unos segundos!", "Ok");
            }
        }

        /// <summary>
        /// Wraps a stream as one multipart part, with name and file name quoted by hand in the
        /// Content-Disposition header. The stream passes to StreamContent, which disposes it
        /// together with the content.
        /// </summary>
        private StreamContent CreateFileContent(Stream stream, string fileName, string contentType, string parnombre)
        {
            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"" + parnombre + "\"",
                FileName = "\"" + fileName + "\""
            };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            return fileContent;
        }

        private void txtCodigo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changing the seal code marks both the verification and the incident report as
            // pending again.
            flagHayCambios = flagHayCambiosNovedad = true;
            
        }
        private void txtContenedor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The container field counts as a data change the same way as the seal code does.
            flagHayCambios = flagHayCambiosNovedad = true;
        }

        private void txtRemarks_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the remarks re-enables only the incident report, not re-verification.
            flagHayCambiosNovedad = true;
        }

        /// <summary>
        /// Verification handler. It validates input, compares the container number when the seal
        /// was found, reports the result, and ends by refreshing the location unless an earlier
        /// step returned.
        /// </summary>
        private async void BtnVerificar_Clicked(object sender, EventArgs e)
        {
            /* validaciones básicas */

            if (flagHayCambios == false)
            {
                await Application.Current.MainPage.DisplayAlert("No hay cambios", "Esta verificación ya fue realizada para estos datos.", "Ok");
                return;
            }

            if (String.IsNullOrEmpty(txtCodigo.Text))
            {
                await Application.Current.MainPage.DisplayAlert("Faltan datos", "Debe capturar un código o ingresarlo manualmente.", "Aceptar");
                return;
            }

            if (String.IsNullOrEmpty(txtContenedor.Text))
            {
                await Application.Current.MainPage.DisplayAlert("Faltan datos", "Debe ingresar el Número de Contenedor o Guía.", "Aceptar");
                return;
            }
            // Empty remarks become "N/A" so that later StartsWith and concatenation calls on the
            // remarks get a real string.
            if (String.IsNullOrEmpty(txtRemarks.Text))
            {
                txtRemarks.Text = "N/A";
            }

            // A manually typed code has not been queried yet. The scan path in btnScanear_Clicked
            // already called ConsultarSelloAlServer and set flagIngresoManual to false.
            if (flagIngresoManual == true)
            {
                await ConsultarSelloAlServer();

            }

          


            // Only the container comparison increments this counter, so it is either 0 or 1.
            int contErrores = 0;

            if (flagEncontrado == true)
            {
               // When the server record has no primary number, the typed or scanned code fills it
               // in.
               if (String.IsNullOrEmpty(actualCapture.PrimaryNumber))
                {
                    actualCapture.PrimaryNumber = txtCodigo.Text;
                }

                // A null ContainerNumber skips the comparison, contErrores stays 0, and the
                // success path runs.
                if (actualCapture.ContainerNumber != null)
                {
                    // The comparison is exact and case-sensitive: "ABC123" against "abc123" counts
                    // as a mismatch.
                    if (!actualCapture.ContainerNumber.Equals(txtContenedor.Text))
                    {
                        // This replaces, not appends to, whatever the user typed in the remarks.
                        txtRemarks.Text = " ** [ERROR] Número de contenedor no coincide.\nUsted puede reportar la novedad.";
                        contErrores++;

                    }
                    else
                    {
                        txtRemarks.Text = "[VERIFICACION OK]\n";
                        using (var dialog = UserDialogs.Instance.Progress(title: "Analizando", null, null, true))
                        {                            
                            await Task.Delay(100);
                            dialog.PercentComplete = 50;
                            // ReportaWarning("OK") runs here, before the success alert and the
                            // question about more seals.
                            ReportaWarning("OK");
                            await Task.Delay(100);
                            dialog.PercentComplete = 100;
                            await Task.Delay(100);
                        }
                    }
                }
                 
                   if (contErrores == 0)
                    {

                        await Task.Delay(500);
                        await DisplayAlert("Datos Correctos", "Los códigos de Sello y Contenedor/Guía COINCIDEN.", "Ok");


                        // "Si" starts another seal on the same container. The container field is
                        // locked, the other fields and images are cleared, and a new photo and
                        // scan follow.
                        if (await DisplayAlert("¿Existen mas sellos?", "¿Desea verificar otro sello en este contenedor?", "Si", "No"))
                        {
                            txtContenedor.IsEnabled = false;
                            txtRemarks.Text = "";
                            txtCodigo.Text = "";
                            lblLocalidad.Text = "";
                            lblRutaImagen.Text = "";
                            // The image name is the user id, an underscore, and a timestamp. The
                            // "yyy" format prints the full four-digit year.
                            string nombreImagen = actualUser.Id.ToString() + "_" + DateTime.Now.ToString("yyyMMddHHmmss");
                            
                            await TomarFoto(nombreImagen, 0);

                            imgCaptura.Source = "ic_image";
                            imgFoto1.Source = "ic_image";
                            imgFoto2.Source = "ic_image";
                            imgFoto3.Source = "ic_image";

                            // Scanner returns an empty string when nothing was read, which leads
                            // to the manual-entry prompt.
                            string result = await Scanner(FlagFlashLight);

                            if (string.IsNullOrEmpty(result))
                            {
                                if (await DisplayAlert("Código no se pudo leer", "¿Desea ingresar el código manualmente?", "Si", "No"))
                                {
                                    imgCaptura.IsVisible = true;
                                    PanelDatos.IsVisible = true;
                                    flagIngresoManual = true;
                                    txtContenedor.IsEnabled = true;
                                    txtCodigo.Focus();
                                }
                                else
                                {
                                    // Returning here also skips the location refresh at the end of
                                    // the method.
                                    return;
                                }
                            }
                            else
                            {
                                Vibration.Vibrate(200);
                                txtCodigo.Text = result;

                                flagIngresoManual = false;

                                UserDialogs.Instance.ShowLoading(title: "consultando...");
                                // Only a scanned code is queried here. A manual entry is queried
                                // on the next verify, because flagIngresoManual is true.
                                await ConsultarSelloAlServer();
                                UserDialogs.Instance.HideLoading();
                                txtCodigo.IsEnabled = false;
                                imgCaptura.IsVisible = true;
                                PanelDatos.IsVisible = true;
                                // The container field is disabled while the user is on the "more
                                // seals" path, so focus goes to the remarks.
                                if (txtContenedor.IsEnabled)
                                { txtContenedor.Focus(); }
                                else
                                { txtRemarks.Focus(); }
                                
                            }
                        }
                        else
                        {
                            // "No" ends the container. The container field is unlocked for the
                            // next job, and the closing record is sent after a three-second pause.
                            txtContenedor.IsEnabled = true;

                            await Task.Delay(3000);
                            using (var dialog = UserDialogs.Instance.Progress(title: "Analizando", null, null, true))
                            {                            
                                await Task.Delay(500);
                                dialog.PercentComplete = 30;
                                await Task.Delay(1000);
                                dialog.PercentComplete = 50;
                                // ReportaCierre is async void, so the dialog reaches 100 before
                                // the post completes. Its result alert appears on its own
                                // afterwards.
                                ReportaCierre("CLOSE");                                
                                dialog.PercentComplete = 100;
                                await Task.Delay(500);
                            }
                    }
                    
                    
                    

                }
                else
                {

                    // Mismatch path: the alert comes first, then the screen capture and a "w"
                    // warning while progress is shown.
                    await DisplayAlert("Datos Errados", "Novedades detectadas! \nRevise las observaciones y considere reportar la novedad.", "Ok");
                    UserDialogs.Instance.ShowLoading("Sincronizando...");
                    using (var dialog = UserDialogs.Instance.Progress(title: "Analizando", null, null, true))
                    {
                        await CapturarPantalla();
                        await Task.Delay(1000);
                        dialog.PercentComplete = 50;
                        ReportaWarning("w");
                        await Task.Delay(1000);
                        dialog.PercentComplete = 100;
                        await Task.Delay(1000);
                    }

                }

                

                // The server's remarks are appended after either outcome of the container check,
                // below the OK or error text written above.
                txtRemarks.Text = txtRemarks.Text + "\n" + actualCapture.Remarks;
            }
            else
            {
                // Seal not found: the typed container and remarks are stored on the capture so
                // that later reports send them.
                actualCapture.ContainerNumber = txtContenedor.Text.ToString();
                actualCapture.Remarks = txtRemarks.Text.ToString();
                await DisplayAlert("Reporte Novedad", "Este sello no fue encontrado, considere reportar la novedad", "Ok");

                using (var dialog = UserDialogs.Instance.Progress(title: "Analizando", null, null, true))
                {
                    await CapturarPantalla();
                    await Task.Delay(1000);
                    dialog.PercentComplete = 50;
                    ReportaWarning("w");
                    await Task.Delay(1000);
                    dialog.PercentComplete = 100;
                    await Task.Delay(1000);
                }

            }


                // When the server is unreachable, the location falls back to the values cached on
                // actualUser instead of reading GPS.
                if (await ConectadoAlServidor() == false)
                {
                    myLocation = actualUser.Location;
                    descLocation = actualUser.DescLocation;
                }
                else 
                {
                    try
                    {
            // The cached fix is tried first. A fresh fix, with best accuracy and a 30-second
            // timeout, is requested only when no cached one exists.
            var location = await Geolocation.GetLastKnownLocationAsync() ?? await Geolocation.GetLocationAsync(new GeolocationRequest()
            {
              DesiredAccuracy = GeolocationAccuracy.Best,
              Timeout = TimeSpan.FromSeconds(30)
            }); if (location == null)
                        {
                            myLocation = "No GPS";
                            descLocation = "No GPS";
                            // With no fix at all, both fields become "No GPS" and actualUser keeps
                            // its older location.
                            return;
                        }
                        // Latitude and longitude are joined by a space, in current-culture number
                        // format. For example, 4.71 and -74.07 give "4.71 -74.07".
                        myLocation = location.Latitude.ToString() + " " + location.Longitude.ToString();
                        actualUser.Location = myLocation;

                        try
                        {
                            // A reverse-geocoding failure only clears descLocation, while a GPS or
                            // permission failure reaches the outer catch.
                            var placemarks = await Geocoding.GetPlacemarksAsync(location.Latitude, location.Longitude);

                            var placemark = placemarks?.FirstOrDefault();

                            if (placemark != null)
                            {
                                // Null placemark parts concatenate as empty text, which leaves
                                // bare separators such as ", , ".
                                descLocation = placemark.CountryName + ", " + placemark.AdminArea + ", " + placemark.SubAdminArea + ", " + placemark.SubLocality + ", " + placemark.Locality + " " + placemark.FeatureName + ", " + placemark.PostalCode + ", " + placemark.SubThoroughfare + " " + placemark.Thoroughfare;
                                actualUser.DescLocation = descLocation;
                            }
                        }
                        catch (Exception) {
                            // actualUser.DescLocation is not touched here, so it keeps its
                            // previous value.
                            descLocation = "";
                        }
                    }
                    catch(Exception ex)
                    {
                        await Application.Current.MainPage.DisplayAlert("Necesitamos su Ubicación", ex.Message, "Continuar");
                    }
                }
        }

        /// <summary>
        /// Every modal page is popped without animation before OptionsPage is pushed, so only one
        /// modal remains afterwards.
        /// </summary>
        async private void BtnHistorial_Clicked(object sender, EventArgs e)
        {
          if (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
              {
                  while (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
                  {
                      await Application.Current.MainPage.Navigation.PopModalAsync(false);
                  }
              }
            await Application.Current.MainPage.Navigation.PushModalAsync(new OptionsPage(actualUser));
        }

        /// <summary>
        /// Clears the modal stack and pushes a fresh VerificationPage. The image resets that follow
        /// act on this page instance, not the new one.
        /// </summary>
        async private void BtnRepetir_Clicked(object sender, EventArgs e)
        {
            if (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
            {
                while (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync(false);
                }
            }
            await Application.Current.MainPage.Navigation.PushModalAsync(new VerificationPage(actualUser, ""));
            imgCaptura.Source = "ic_image";
            imgFoto1.Source = "ic_image";
            imgFoto2.Source = "ic_image";
            imgFoto3.Source = "ic_image";
        }

        /// <summary>
        /// After confirmation only the modal stack is emptied. Nothing else in this handler ends
        /// the app.
        /// </summary>
        async private void BtnSalir_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Confirmar", "¿Desea salir de la aplicación?", "Si", "No"))
            {
                if (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
                {
                    while (Application.Current.MainPage.Navigation.ModalStack.Count() > 0)
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync(false);
                    }
                }
            }
        }

        /// <summary>
        /// Scan handler. It resets the labels and images, takes a photo into slot 0, and then
        /// scans.
        /// </summary>
        async private void btnScanear_Clicked(object sender, EventArgs e)
        {
            lblRutaImagen.Text = "";
            lblLocalidad.Text = "";
            imgCaptura.Source = "ic_image";
            imgFoto1.Source = "ic_image";
            imgFoto2.Source = "ic_image";
            imgFoto3.Source = "ic_image";
            string nombreImagen = actualUser.Id.ToString() + "_" + DateTime.Now.ToString("yyyMMddHHmmss");
            await TomarFoto(nombreImagen, 0);


            // The code field is enabled first, so the user can type a code if the scan fails.
            txtCodigo.IsEnabled = true;

            string result = await Scanner(FlagFlashLight);
            

            if (string.IsNullOrEmpty(result))
            {
                if (await DisplayAlert("Código no se pudo leer", "¿Desea ingresar el código manualmente?", "Si", "No"))
                {
                    imgCaptura.IsVisible = true;
                    PanelDatos.IsVisible = true;
                    flagIngresoManual = true;
                    txtContenedor.IsEnabled = true;
                    // On the manual path, focus goes to the container field here, whereas the
                    // rescan in BtnVerificar_Clicked focuses the code field.
                    txtContenedor.Focus();
                }
                else
                {
                    return;
                }
            }
            else
            {
                Vibration.Vibrate(200);
                txtCodigo.Text = result;
                imgCaptura.IsVisible = true;
                PanelDatos.IsVisible = true;

                flagIngresoManual = false;

                // A scanned code is queried right away, and flagIngresoManual set to false stops
                // BtnVerificar_Clicked from querying it again.
                await ConsultarSelloAlServer();

                // The code field is locked after a successful scan so that the scanned value stays
                // as read.
                txtCodigo.IsEnabled = false;

                if (txtContenedor.IsEnabled)
                { txtContenedor.Focus(); }
                else
                { txtRemarks.Focus(); }

            }
        }

        /// <summary>
        /// Fills the first empty photo slot, in order one to three. Files are named user id, seal
        /// code and "_F1" to "_F3". When all three are set, an alert is shown instead.
        /// </summary>
        async private void BtnAddFoto_Clicked(object sender, EventArgs e)
        {
            string nombreImagen = actualUser.Id.ToString() + "_" + txtCodigo.Text.ToString();

            if (fotoUno == null || fotoUno == "")
            {
                await TomarFoto(nombreImagen + "_F1", 1);
            }
            else if (fotoDos == null || fotoDos == "")
            {
                await TomarFoto(nombreImagen + "_F2", 2);
            }
                else if (fotoTres == null || fotoTres == "")
                {
                await TomarFoto(nombreImagen + "_F3", 3);
                }
            else
            {
                    await Application.Current.MainPage.DisplayAlert("Fotos completas", "Usted ya capturó 3 fotos de respaldo.", "Aceptar");
            } 

        }

        /// <summary>
        /// Incident report handler. It requires pending changes, non-empty remarks without the OK
        /// tag, and a container number.
        /// </summary>
        async private void btnNovedad_Clicked(object sender, EventArgs e)
        {
            if (flagHayCambiosNovedad == false)
            {
                await Application.Current.MainPage.DisplayAlert("No hay cambios", "Esta novedad ya fue reportada con los datos actuales.", "Ok");
                return;
            }

            if (string.IsNullOrEmpty(txtRemarks.Text))
            {
                await DisplayAlert("Ingrese Observación", "Por favor registre la observación para reportar novedad.", "Ok");
                return;
            }

            // Remarks that still hold the "[VERIFICACION OK]" tag are refused, so that the report
            // describes the actual incident.
            if (txtRemarks.Text.Contains("[VERIFICACION OK]"))
            {
                await DisplayAlert("Confirme su observación", "Por favor escriba la descripción de la novedad.  Elimine las etiquetas [VERIFICACION OK]", "Ok");
                txtRemarks.Focus();
                return;
            }

            

            if (string.IsNullOrEmpty(txtContenedor.Text))
            {
                await DisplayAlert("Contenedor o Guía", "Por favor ingrese el número de contenedor o guía.", "Ok");
                return;
            }


            // When the server is unreachable, the handler ends with no message.
            if (await ConectadoAlServidor() == true)
            {
                string mensaje = "";
                try
                {
                    UserDialogs.Instance.Loading("Reportando...");

                    actualCapture.Location = actualUser.Location;
                    actualCapture.DescLocation = actualUser.DescLocation;

                    if (flagEncontrado == false && !txtRemarks.Text.StartsWith("SELLO NO EXISTE"))
                    {
                        txtRemarks.Text = "SELLO NO EXISTE " + txtRemarks.Text;
                    }
                    using MultipartFormDataContent formData = new MultipartFormDataContent();
                    formData.Add(new StringContent("3"), "op");
                    formData.Add(new StringContent(actualCapture.IdUser.ToString()), "i");
                    formData.Add(new StringContent(actualCapture.ContainerNumber.ToString()), "j");
                    formData.Add(new StringContent(actualCapture.PrimaryNumber.ToString()), "p");
                    formData.Add(new StringContent(actualCapture.DescLocation.ToString()), "a");
                    formData.Add(new StringContent(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), "d");
                    formData.Add(new StringContent(txtRemarks.Text), "u");
                    formData.Add(new StringContent(actualCapture.Location.ToString()), "l");
                    formData.Add(new StringContent(txtContenedor.Text), "js");
                    // Here "w" is always "x", unlike ReportaCierre where the caller chooses it.
                    formData.Add(new StringContent("x"), "w");

                    if (actualCapture.IdSupervisor > 0)
                    { formData.Add(new StringContent(actualCapture.IdSupervisor.ToString()), "ic"); }

                    // The check is on fotoSello, but the stream and path come from imgSello. Both
                    // the part name and the file name are wrapped in quotes.
                    if (fotoSello != null)
                    {
                        formData.Add(new StreamContent(imgSello.GetStream()), "\"fotoSello\"", "\"" + imgSello.Path + "\"");
                    }

                    UserDialogs.Instance.HideLoading();

                    using (HttpClient client = new HttpClient())

                    {
                        string url = Helpers.ServerSetting.Address("https://www.sealcheck.example/SEALCHECK/api/CaptureAPI.php");
                        HttpResponseMessage response = await client.PostAsync(url, formData);

                        mensaje = await response.Content.ReadAsStringAsync();

                        // The response has already arrived, so this dialog only adds about four
                        // seconds of paced progress before the result.
                        using (var dialog = UserDialogs.Instance.Progress(title: "Reportando...", null, null, true))
                        {
                            await Task.Delay(1000);
                            dialog.PercentComplete = 10;
                            await Task.Delay(1000);
                            dialog.PercentComplete = 50;
                            await Task.Delay(1000);
                            dialog.PercentComplete = 100;
                            await Task.Delay(1000);
                        }

                        // Only an exact "OK" counts as success. The flag is then cleared, so the
                        // same report is refused until text changes.
                        if (mensaje.Equals("OK"))
                        {
                            await DisplayAlert("Novedad Reportada", "Se reportó la novedad identificada para este sello.", "Ok");
                            flagHayCambiosNovedad = false;
                        }
                        else
                        {
                            await DisplayAlert("Intente en unos minutos", "Ocurrió un problema al registrar la verificación.", "Ok");
                            flagHayCambiosNovedad = true;
                        }

                    }


                    

                }
                catch (Exception ex)
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Fallo de comunicación", "Problema de comunicación con el servidor [" + ex.Message + "]. Intente verificar en unos segundos!", "Ok");
                }
            }
        }

        /// <summary>
        /// Runs a barcode scan. A timer started with it turns on the torch every two seconds while
        /// flashOn is set, no result has arrived and the scan has not been cancelled. Returning
        /// false from the timer callback stops it.
        /// </summary>
        public async Task<string> Scanner(bool flashOn)
        {
            // Each call installs a new source, and the timer keys off this one.
            cancelTimer = new CancellationTokenSource();

            var scanner = new MobileBarcodeScanner();
            scanner.TopText = "Coloque el código frente al dispositivo!";
            scanner.BottomText = "El proceso de lectura es automático";

            Result result = null;
            // The local copy keeps this call's source even after Stop replaces cancelTimer, so the
            // cancellation still reaches this timer.
            var cts = cancelTimer;
            Device.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                if (cts.IsCancellationRequested)
                    return false;

                if (result == null)
                {
                    if (flashOn == true) { scanner.Torch(true); }

                    
                    return true;
                }

                return false;
            });


            // Scan waits until a code is read or the scanner is closed. A null result means
            // nothing was read, and the method returns an empty string for it.
            result = await scanner.Scan();

            if (result != null)
            {
                await Stop();
                return result.Text;
            }

            await Stop();
            return string.Empty;
        }

        /// <summary>
        /// Atomically swaps a new source into cancelTimer and cancels the old one, which makes the
        /// pending timer return false on its next tick.
        /// </summary>
        async Task Stop()
        {
            await Task.Run(() =>
            {
                Interlocked.Exchange(
                    ref cancelTimer,
                    new CancellationTokenSource())
                    .Cancel();
            });
        }

        private void FlashLight_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Mirrors the check box into FlagFlashLight, which the next Scanner call receives as
            // flashOn.
            if (e.Value)
            {
                FlagFlashLight = true;
            }
            else
            {
                FlagFlashLight = false;
            }
        }

        async private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // The source's text is used both to skip the "ic_image" placeholder and as the image
            // passed to ViewFoto, so only captured photos open the viewer.
            string LaImagen = ((Image)sender).Source.ToString();
            if (!LaImagen.Contains("ic_image") == true)
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new ViewFoto(actualUser, LaImagen));
            }
        }
    }
}
