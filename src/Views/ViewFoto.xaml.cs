/*
 * Shows, as a modal page, the current user's name, role and avatar beside a photo whose source
 * string becomes a URI or file image; the back button closes the page.
 */
using appFenravexSealCheck.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace appFenravexSealCheck.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewFoto : ContentPage
    {
        public User actualUser;
        public ViewFoto(User user, string sourceImage)
        {
            InitializeComponent();
            BindingContext = user;
            actualUser = user;

            lblNombreUser.Text = actualUser.Username.ToString();
            lblNombreRol.Text = actualUser.NombreRol.ToString() + " [REVISION DE FOTOS]";

            // The avatar is set only when the app-wide base path is stored, and the user's photo
            // name is appended to it directly.
            if (Application.Current.Properties.ContainsKey("PathPhotoUsers"))
            {
                imgUser.Source = Application.Current.Properties["PathPhotoUsers"].ToString() + user.Foto;
            }

            if (sourceImage.Contains("Uri:"))
            {
                sourceImage = sourceImage.Substring(5);
                newImage.Source = ImageSource.FromUri(new Uri(sourceImage));
            }
            else if (sourceImage.Contains("File:"))
            {
                // Drops six characters, e.g. "File: /p/a.jpg" becomes "/p/a.jpg".
                sourceImage = sourceImage.Substring(6);
                newImage.Source = ImageSource.FromFile(sourceImage);
            }
            else
            {
                // A string with neither marker is used as a plain file path.
                newImage.Source = ImageSource.FromFile(sourceImage);
            }
        }
        private async void btnRegresar_Clicked(object sender, EventArgs e)
        {
            // Pops the top modal page from the main page's navigation stack.
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
