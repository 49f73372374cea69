/*
 * Builds the login page from its compiled XAML, empties the mail and password entries, then gives
 * the page a new LoginViewModel as its binding context.
 */
using appFenravexSealCheck.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
namespace appFenravexSealCheck.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            // Must run first, because txtMail and txtPassword are created here.
            InitializeComponent();
            this.txtMail.Text = "";
            this.txtPassword.Text = "";
            BindingContext=new LoginViewModel();
        }
    }
}
