using System.IO;
using System.Linq;
using appFenravexSealCheck.Models;
using Xunit;

namespace Tests
{
    public class HistoryAndCaptureTests
    {
        /// <summary>
        /// The account that signs in as user 7: SignInTests checks that the server records id 7 for
        /// it, so the captures below are planted under that id.
        /// </summary>
        const string Carla = "carla@sealcheck.test", CarlaKey = "sello2026";

        [Fact]
        public void History_groups_the_users_captures_by_container_and_a_header_shows_or_hides_its_rows()
        {
            using var session = new AppSession();
            // Marked as sent, these captures give the sign-in sync nothing to upload; user 9's
            // capture belongs to another user and must not appear in user 7's listing.
            session.AddCapture(7, "SEAL-1", "CONT-A", sent: 1);
            session.AddCapture(7, "SEAL-2", "CONT-A", sent: 1);
            session.AddCapture(7, "SEAL-3", "CONT-B", sent: 1);
            session.AddCapture(9, "SEAL-9", "CONT-C", sent: 1);
            string output = session.SignIn(Carla, CarlaKey);
            // One header per container: SEAL-1 and SEAL-2 share the CONT-A header and SEAL-3 has
            // CONT-B to itself.
            Assert.Contains("btnDetalle \"Nro. Contenedor - Guía\" (CONT-A)", output);
            Assert.Contains("btnDetalle \"Nro. Contenedor - Guía\" (CONT-B)", output);
            Assert.DoesNotContain("CONT-C", output);

            // After one tap the CONT-A seals drop out of the listing while SEAL-3 stays, and the
            // second tap below brings them back, so a header shows or hides its own group only.
            output = session.Type("tap btnDetalle", "list");
            Assert.DoesNotContain("SEAL-1", output);
            Assert.DoesNotContain("SEAL-2", output);
            Assert.Contains("lblCodigo: SEAL-3", output);

            output = session.Type("tap btnDetalle", "list");
            Assert.Contains("lblCodigo: SEAL-1", output);
            Assert.Contains("lblCodigo: SEAL-2", output);
        }

        [Fact]
        public void Sync_uploads_pending_captures_with_their_photos_and_keeps_a_failed_one_pending()
        {
            using var session = new AppSession();
            var capture = session.AddCapture(7, "SEAL-1", "CONT-A");
            // UpdateCaptureObj stores the added Foto1 path; without it the stored record would
            // still have no first photo to upload.
            capture.Foto1 = Path.Combine(session.AppData, "SEAL-1_F1.jpg");
            File.WriteAllBytes(capture.Foto1, new byte[] { 4 });
            CaptureRepository.Instancia.UpdateCaptureObj(capture);
            var broken = session.AddCapture(7, "SEAL-2", "CONT-A");
            // With its seal photo deleted, this capture cannot upload and becomes the one counted
            // under Novedades.
            File.Delete(broken.FotoSello);

            string output = session.SignIn(Carla, CarlaKey);
            Assert.Contains("[alert] Sincronizado!: [1] Registrados en el Servidor. \n[1] Registros con Novedades.", output);
            var stored = Assert.Single(session.Server.Captures);
            // The server keeps each photo under uploads/ by its file name, for example
            // SEAL-1_F1.jpg becomes uploads/SEAL-1_F1.jpg.
            Assert.Equal(("SEAL-1", "CONT-A", "uploads/SEAL-1.jpg", "uploads/SEAL-1_F1.jpg"), (stored.PrimaryNumber, stored.ContainerNumber, stored.FotoSello, stored.Foto1));
            Assert.True(File.Exists(Path.Combine(session.Uploads, "SEAL-1_F1.jpg")));
            // The failed capture is the only one left pending, so a later sync can retry it.
            Assert.Equal("SEAL-2", Assert.Single(CaptureRepository.Instancia.GetCapturesOffline(7)).PrimaryNumber);
            // Rows show ic_LoadOk once sent and ic_LoadOff while pending.
            Assert.Contains("imgEstatus: File: ic_LoadOk", output);
            Assert.Contains("imgEstatus: File: ic_LoadOff", output);

            // Putting the photo back lets the next sync upload it, which reports one registered
            // and none with Novedades; a further sync then finds nothing pending.
            File.WriteAllBytes(broken.FotoSello, new byte[] { 5 });
            Assert.Contains("[alert] Sincronizado!: [1] Registrados en el Servidor. \n[0] Registros con Novedades.", session.Type("tap btnSincronizar"));
            Assert.Contains("[alert] No hay pendientes", session.Type("Ok", "tap btnSincronizar"));
        }

        [Fact]
        public void A_captured_seal_is_kept_pending_with_its_photos_and_shown_in_the_history()
        {
            using var session = new AppSession();
            session.SignIn(Carla, CarlaKey);
            // With the server stopped, saving cannot upload, so the capture stays pending.
            session.StopServer();
            // The line after tap Escanear is taken as the scanned code, and the code entry is then
            // locked.
            string output = session.Type("tap btnCapturar", "tap Escanear", "SEAL-100", "list");
            Assert.Contains("entry txtCodigo: \"SEAL-100\" (locked)", output);

            output = session.Type("type txtContenedor CONT-1", "type txtRemarks puerta trasera",
                "tap Agregar Foto", "tap Agregar Foto", "tap Agregar Foto", "tap Agregar Foto");
            // The fourth Agregar Foto raises Fotos completas, and Borrar Foto then clears the
            // third slot while the second remains.
            Assert.Contains("[alert] Fotos completas", output);
            output = session.Type("Aceptar", "tap Borrar Foto", "tap Guardar");
            Assert.Contains("== OptionsPage ==", output);
            Assert.Contains("imgEstatus: File: ic_LoadOff", output);
            Assert.Contains("lblCodigo: SEAL-100", output);

            var saved = Assert.Single(CaptureRepository.Instancia.GetCapturesOffline(7));
            Assert.Equal(("CONT-1", "puerta trasera", 3, "No GPS", ""), (saved.ContainerNumber, saved.Remarks, saved.IdSupervisor, saved.Location, saved.DescLocation));
            Assert.True(File.Exists(saved.FotoSello));
            // Photo names join user id, seal and slot: user 7, seal SEAL-100 and the second photo
            // give 7_SEAL-100_F2.jpg.
            Assert.EndsWith("7_SEAL-100_F2.jpg", saved.Foto2);
            Assert.Null(saved.Foto3);
        }

        [Fact]
        public void An_empty_read_leaves_the_code_open_and_saving_needs_code_and_container()
        {
            using var session = new AppSession();
            session.SignIn(Carla, CarlaKey);
            // An empty line as the scan result raises the unread-code alert.
            Assert.Contains("[alert] Código no se pudo leer", session.Type("tap btnCapturar", "tap Escanear", "", ""));
            // The newline right after the empty value shows that the code entry has no (locked)
            // suffix, so the code can still be typed.
            Assert.Contains("entry txtCodigo: \"\"\n", session.Type("Ok", "list"));
            // Saving checks the code first and the container second, and neither failed attempt
            // stores a capture.
            Assert.Contains("[alert] Faltan datos: Debe capturar un código", session.Type("tap Guardar"));
            Assert.Contains("[alert] Faltan datos: Debe ingresar el Número de Contenedor", session.Type("Aceptar", "type txtCodigo SEAL-5", "tap Guardar"));
            Assert.Empty(CaptureRepository.Instancia.GetAllCaptures(7));
        }

        [Fact]
        public void Picking_a_shown_row_adds_a_seal_to_its_container()
        {
            using var session = new AppSession();
            session.AddCapture(7, "SEAL-1", "CONT-A", sent: 1);
            session.SignIn(Carla, CarlaKey);
            // Picking a row whose container is shown offers to add a seal to that container.
            Assert.Contains("[alert] Agregar Sello", session.Type("pick SEAL-1"));
            string output = session.Type("Si", "tap Escanear", "SEAL-2", "list");
            // The capture page opens with the picked row's container filled in and locked, so the
            // new seal is saved under CONT-A.
            Assert.Contains("entry txtContenedor: \"CONT-A\" (locked)", output);
            session.Type("tap Guardar", "Ok");
            Assert.Equal("CONT-A", CaptureRepository.Instancia.GetAllCaptures(7).Single(c => c.PrimaryNumber == "SEAL-2").ContainerNumber);
        }

        [Fact]
        public void Hidden_rows_and_role_2_users_add_no_seals()
        {
            using var session = new AppSession();
            session.AddCapture(3, "SEAL-1", "CONT-A", sent: 1);
            session.AddCapture(7, "SEAL-2", "CONT-B", sent: 1);
            session.SignIn("mario@sealcheck.test", "control3");
            // Picking a row as the other account raises no alert.
            Assert.DoesNotContain("[alert]", session.Type("pick SEAL-1"));

            session.Type("tap Salir", "Si");
            session.SignIn(Carla, CarlaKey);
            string listing = session.Type("tap btnDetalle", "list");
            // CONT-B's rows are hidden by the header tap first; NumberOf takes the listing number
            // of the first line that contains row, and picking it raises no alert and leaves
            // OptionsPage on top.
            Assert.DoesNotContain("[alert]", session.Type("pick " + AppSession.NumberOf(listing, "row")));
            Assert.IsType<appFenravexSealCheck.Views.OptionsPage>(session.Phone.TopPage);
        }

        [Fact]
        public void Photos_open_in_the_viewer_from_the_history_and_the_capture_page()
        {
            using var session = new AppSession();
            var capture = session.AddCapture(7, "SEAL-1", "CONT-A", sent: 1);
            string listing = session.SignIn(Carla, CarlaKey);
            // Tapping the user picture opens the viewer on the picture address taken from the
            // server's user data, and Regresar returns to OptionsPage.
            Assert.Contains("image newImage: Uri: https://www.sealservice.example/SEALCHECK/storage/images/personal/carla.png", session.Type("tap imgUser"));
            Assert.Contains("== OptionsPage ==", session.Type("tap Regresar"));
            // NumberOf finds the first listed file image, here the planted capture's seal photo.
            Assert.Contains("image newImage: File: " + capture.FotoSello, session.Type("tap " + AppSession.NumberOf(listing, "image: File:")));

            listing = session.Type("tap Regresar", "tap btnCapturar", "tap Escanear", "SEAL-2", "tap Agregar Foto", "list");
            // After the scan, the last lblRutaImagen line holds the seal photo's path, which is
            // the text after its first colon and space.
            string seal = listing.Split('\n').Last(line => line.Contains("lblRutaImagen")).Split(": ")[1];
            Assert.Contains("image newImage: File: " + seal, session.Type("tap imgCaptura"));
            // The photo from Agregar Foto is kept under appFenravexMedia as 7_SEAL-2_F1.jpg, and
            // Regresar closes the viewer back onto CapturaPage.
            Assert.Contains("image newImage: File: " + Path.Combine(session.AppData, "appFenravexMedia", "7_SEAL-2_F1.jpg"), session.Type("tap Regresar", "tap imgFoto1"));
            Assert.Contains("== CapturaPage ==", session.Type("tap Regresar"));
        }

        [Fact]
        public void Salir_asks_to_confirm_and_returns_to_the_login_page()
        {
            using var session = new AppSession();
            session.SignIn(Carla, CarlaKey);
            // Salir asks for confirmation first: No keeps OptionsPage on top, and Si returns to
            // LoginPage with no modal page left open.
            Assert.Contains("[alert] Confirmar: ¿Desea salir de la aplicación?", session.Type("tap Salir"));
            session.Type("No");
            Assert.IsType<appFenravexSealCheck.Views.OptionsPage>(session.Phone.TopPage);
            Assert.Contains("== LoginPage ==", session.Type("tap Salir", "Si"));
            Assert.Empty(session.Phone.App.MainPage.Navigation.ModalStack);
        }
    }
}
