/*
 * Runs the login screen: bound email, password and remember fields, busy flags, and two commands.
 * LoginMethod checks the input, shows busy, then pings the server. If the device has no Internet
 * or the ping fails, it falls back to the locally stored user, valid for one day. Otherwise it
 * logs in online, reads GPS and a reverse-geocoded address, saves the user locally with a hashed
 * password, reports the login to the server and opens OptionsPage. GetEmailKeyMethod uses the same
 * connectivity check to request an email key.
 */
using appFenravexSealCheck.Class;
using appFenravexSealCheck.Views;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace appFenravexSealCheck.Models
{
    public class LoginViewModel : BaseViewModel
    {
        string email;
        string password;
        string myLocation;
        string descLocation;

        bool recordar;
        /// <summary>
        /// Backing fields for the busy state; both methods switch the three together.
        /// </summary>
        public bool IsVisible = false, IsRunning = false, IsEnabled = false;
        /// <summary>
        /// Set to true just before each successful navigation.
        /// </summary>
        public bool IsLogged = false;

        public string EmailTxt
        {
            get => email;
            set => SetValue(ref email, value);
        }

        public string PasswordTxt
        {
            get => password;
            set => SetValue(ref password, value);
        }

        public bool RecordarCheck
        {
            get => recordar;
            set => SetValue(ref recordar, value);
        }

        public bool IsVisibleTxt
        {
            get { return IsVisible; }
            set { SetValue(ref IsVisible, value); }
        }

        public bool IsEnabledTxt
        {
            get { return IsEnabled; }
            set { SetValue(ref IsEnabled, value); }
        }

        public bool IsRunningTxt
        {
            get { return IsRunning; }
            set { SetValue(ref IsRunning, value); }
        }
        /// <summary>
        /// Each read makes a new RelayCommand; the setter ignores what it is given.
        /// </summary>
        public ICommand LoginCommand { get { return new RelayCommand(LoginMethod); } set { } }
        public ICommand EmailKeyCommand { get { return new RelayCommand(GetEmailKeyMethod); } set { } }

        /// <summary>
        /// Starts with input enabled.
        /// </summary>
        public LoginViewModel()
        {
            IsEnabledTxt = true;
        }

        private async void LoginMethod()
        {
            
            
            // Stores the base path for user photos before validation, so it is set even when
            // validation fails.
            Application.Current.Properties["PathPhotoUsers"] = "https://www.sealservice.example/SEALCHECK/storage/images/personal/";
            // The checks read the backing fields that EmailTxt and PasswordTxt write.
            if (string.IsNullOrEmpty(email))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Debe ingresar un email.", "Aceptar");
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Debe ingresar su clave.", "Aceptar");
                return;
            }

            IsVisibleTxt = true;
            IsRunningTxt = true;
            IsEnabledTxt = false;
            IsLogged = false;
            // A short pause before the network checks start.
            await Task.Delay(20);

            // The location string stays "No GPS" unless a fix is found later.
            myLocation = "No GPS";
            bool isConnected = await VerificaConexionServer();
            // Falls back to offline login when either the device reports no Internet or the server
            // ping fails.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet || isConnected == false)
            {
                Vibration.Vibrate(200);
                await App.Current.MainPage.DisplayAlert("Sin internet", "Recuperando última sesión de Login...", "Ok");
               
                //recupera obj User desde la base de datos local
                User objUsrLocal = UserRepsitory.Instancia.GetLastLoginUser(EmailTxt, PasswordTxt);
                // The stored login expires once Fecha is at or before one day ago. For example,
                // with Fecha at 09:00 yesterday and the time now 09:30, the limit is 09:30
                // yesterday, so the login is refused.
                if (objUsrLocal != null)
                {
                    // verifica fecha de ultimo acceso no supero un dia
                    if (objUsrLocal.Fecha <= DateTime.Now.AddDays(-1)) // local 
                    {
                        await App.Current.MainPage.DisplayAlert("Lo sentimos!", "El último acceso verificado expiró [" + objUsrLocal.Fecha.ToString() + "]. \nDebe conectarse a Internet para completar Login.", "Ok");
                    }
                    else
                    {
                        await App.Current.MainPage.DisplayAlert("Bienvenido", objUsrLocal.Username.ToString(), "Continuar");
                        IsLogged = true;
                        // The offline session uses the stored User, including the location saved
                        // at its last online login.
                        await App.Current.MainPage.Navigation.PushModalAsync(new OptionsPage(objUsrLocal));
                    }
                }
                else
                {
                    await App.Current.MainPage.DisplayAlert("Lo sentimos!", "No se pudo comprobar su último acceso. \nCredenciales no corresponden.", "Ok");
                }
            }
            else
            {
                userManager manager = new userManager();
                var result = await manager.GetUsuarioLogin(EmailTxt, PasswordTxt);

                // Only the first returned user is used.
                if (result != null && result.Count > 0)
                {
                    // aquí se comprueba si viene la foto, de lo contrario se inserta por defecto
                    var objUser = result[0];
                    if (string.IsNullOrEmpty(objUser.foto))
                    {
                        objUser.foto = "default-user.png";
                    }

                    // The remember checkbox is stored as 1 or 0 in FlagRecordar.
                    int remember = 0;
                    if (RecordarCheck == true)
                    {
                        remember = 1;
                    }

                    // captura GPS
                    try
                    {
                        // Tries the cached position first and asks for a fresh best-accuracy fix,
                        // with a 30-second timeout, only when none is cached.
                        Location location = await Geolocation.GetLastKnownLocationAsync();
                        if (location == null)
                        {
                            location = await Geolocation.GetLocationAsync(new GeolocationRequest
                            {
                                DesiredAccuracy = GeolocationAccuracy.Best,
                                Timeout = TimeSpan.FromSeconds(30)
                            });
                        }
                        if (location != null)
                        {
                            // Latitude and longitude are joined by a space and formatted in the
                            // current culture.
                            myLocation = location.Latitude.ToString() + " " + location.Longitude.ToString();
                            try
                            {
                                // If geocoding throws, descLocation becomes "". If no placemark
                                // comes back, it keeps its previous value, which is null on the
                                // first login.
                                IEnumerable<Placemark> placemarks = await Geocoding.GetPlacemarksAsync(location.Latitude, location.Longitude);

                                Placemark placemark = placemarks?.FirstOrDefault();

                                if (placemark != null)
                                {
                                    // Joins the placemark parts with commas; a null part becomes
                                    // empty text.
                                    descLocation = placemark.CountryName + ", " + placemark.AdminArea + ", " + placemark.SubAdminArea + ", " + placemark.SubLocality + ", " + placemark.Locality + " " + placemark.FeatureName + ", " + placemark.PostalCode + ", " + placemark.SubThoroughfare + " " + placemark.Thoroughfare;
                                }
                            }
                            catch
                            {
                                descLocation = "";
                            }
                        }
                        else
                        {
                            myLocation = "No GPS";
                            descLocation = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A location failure only shows a message; login continues with "No GPS"
                        // or the coordinates already set.
                        await Application.Current.MainPage.DisplayAlert("Necesitamos su Ubicación", ex.Message, "Continuar");
                    }
                    // captura GPS END
                    objUser.location = myLocation;
                    // AddUser deletes and reinserts the row for this id, stamping Fecha with the
                    // current time, which restarts the one-day offline window.
                    objUser.desclocation = descLocation;
                    //Aqui se procede a guardar los datos de inicio
                    UserRepsitory.Instancia.AddUser(objUser.id, objUser.idsupervisor, objUser.name, objUser.email, objUser.otd, objUser.idrol, objUser.nombrerol, objUser.foto, objUser.estado, objUser.etapaCuenta, remember, objUser.location, objUser.desclocation);

                    // The reply from the server is not checked.
                    await manager.SetUsuarioLoginServer(objUser.id, myLocation, DateTime.Now); // enviar al servidor este arroba gps

                    await App.Current.MainPage.DisplayAlert("Bienvenido", objUser.name.ToString(), "Continuar");

                    IsLogged = true;
                    // Remarks is left null here, so GetSelloInfo sends an empty "u" field for this
                    // session.
                    User actualUser = new User()
                    {
                        Id = objUser.id,
                        Username = objUser.name,
                        Foto = objUser.foto,
                        Location = objUser.location,
                        DescLocation = objUser.desclocation,
                        NombreRol = objUser.nombrerol,
                        Idsupervisor = objUser.idsupervisor,
                        IdRol = objUser.idrol

                    };
                    await App.Current.MainPage.Navigation.PushModalAsync(new OptionsPage(actualUser));

                }
                else
                {
                    await App.Current.MainPage.DisplayAlert("Incorrecto", "Datos errados.", "Reintentar");
                }
            }
            // The busy state is reset after both branches, but only when no exception leaves the
            // method first.
            IsVisibleTxt = false;
            IsRunningTxt = false;
            IsEnabledTxt = true;
        }

        /// <summary>
        /// Runs up to four pings, and each one makes up to four requests, so there can be 16 GETs
        /// in all. Only a body of exactly "OK" counts as connected.
        /// </summary>
        private async Task<bool> VerificaConexionServer()
        {
            int Contador = 0;
            userManager mn = new userManager();
            while (Contador <= 3)
            {
                Contador++;
                if (await mn.VerificaConexionServer() == "OK") return true;
            }
            return false;
        }

        /// <summary>
        /// The catch also resets the busy state, so a communication failure leaves the form usable.
        /// </summary>
        private async void GetEmailKeyMethod()
        {
            try
            {
                if (string.IsNullOrEmpty(email))
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "Debe ingresar su email para este proceso.", "Aceptar");
                    return;
                }

                IsVisibleTxt = true;
                IsRunningTxt = true;
                IsEnabledTxt = false;
                await Task.Delay(20);

                // The same rule as login applies: Internet access and a successful ping are both
                // required.
                bool isConnected = await VerificaConexionServer();
                if (Connectivity.NetworkAccess != NetworkAccess.Internet || isConnected == false)
                {
                    await App.Current.MainPage.DisplayAlert("No hay conexión", "Ejecute esta solicitud cuando tenga acceso a internet.", "Ok");
                }
                else
                {

                    userManager manager = new userManager();
                    var result = await manager.SendUsuarioEmailKey(EmailTxt);
                    // A null or empty reply counts as a denied request.
                    if (result != null && result.Count > 0)
                    {
                        await App.Current.MainPage.DisplayAlert("Revice su buzón de correo", "Recibirá las instrucciones a la cuenta: " + EmailTxt, "Ok");
                    }
                    else
                    {
                        await App.Current.MainPage.DisplayAlert("Proceso denegado", "Ingrese una cuenta de correo válida o póngase encontacto con su administrador.", "Ok");
                    }
                }
                IsVisibleTxt = false;
                IsRunningTxt = false;
                IsEnabledTxt = true;
            }
            catch (Exception ex)
            {
                IsVisibleTxt = false;
                IsRunningTxt = false;
                IsEnabledTxt = true;
                await App.Current.MainPage.DisplayAlert("Fallo de comunicación", "Problema de comunicación con el servidor [" + ex.Message + "]. Intente en unos segundos!", "Ok");
            }
        }

    }
}
