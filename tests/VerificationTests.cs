/*
 * Exercises the verification page, which looks up a read seal on the server, compares the typed
 * container and sends reports that the server replacement keeps in Server.Reports. The
 * Verification helper plants pending captures on CONT-1 for user 7 and signs in, so the sign-in
 * sync uploads them before btnVerificar opens the page. Lines typed after tap Iniciar Lectura are
 * taken as the scanner's read. Matches and a closed container are reported as OK and CLOSE; the
 * problem reports seen here use w for a container mismatch or an unknown seal and x for unverified
 * seals or a novedad.
 */
using System.IO;
using System.Linq;
using appFenravexSealCheck.Views;
using SealCheck;
using Xunit;

namespace Tests
{
    public class VerificationTests
    {
        /// <summary>Seals captured on CONT-1 and synced to the server by the app, then the verification page opened.</summary>
        static AppSession Verification(params string[] seals)
        {
            var session = new AppSession();
            foreach (var seal in seals)
            {
                session.AddCapture(7, seal, "CONT-1");
            }
            session.SignIn("carla@sealcheck.test", "sello2026");
            session.Type("tap btnVerificar");
            return session;
        }

        [Fact]
        public void Verification_opens_only_while_the_server_answers()
        {
            using var session = new AppSession();
            session.SignIn("carla@sealcheck.test", "sello2026");
            session.StopServer();
            // Without an answering server the page does not open and OptionsPage stays on top.
            Assert.Contains("[alert] Sin conexión: Verifique su conexión a Internet!", session.Type("tap btnVerificar"));
            Assert.IsType<OptionsPage>(session.Phone.TopPage);
        }

        [Fact]
        public void Matching_seals_are_verified_one_after_another_and_the_container_closed()
        {
            using var session = Verification("SEAL-1", "SEAL-2");
            // A seal the server holds is shown as found, and the typed CONT-1 matches its
            // container.
            Assert.Contains("lblRutaImagen: CODIGO ENCONTRADO!", session.Type("tap Iniciar Lectura", "SEAL-1", "list"));
            Assert.Contains("[alert] Datos Correctos", session.Type("type txtContenedor CONT-1", "tap btnVerificar"));
            Assert.Contains("[alert] ¿Existen mas sellos?", session.Type("Ok"));
            // Answering Si starts another read with the container kept and locked, so every
            // following seal is checked against the same container.
            string output = session.Type("Si", "SEAL-2", "list");
            Assert.Contains("entry txtCodigo: \"SEAL-2\" (locked)", output);
            Assert.Contains("entry txtContenedor: \"CONT-1\" (locked)", output);
            // Answering No closes the container: each seal gets an OK report, followed by one
            // CLOSE report carrying the last seal.
            Assert.Contains("[alert] Resultado Validación: Contenedor CONT-1 verificado", session.Type("tap btnVerificar", "Ok", "No"));
            Assert.Equal(new[] { ("SEAL-1", "OK"), ("SEAL-2", "OK"), ("SEAL-2", "CLOSE") }, session.Server.Reports.Select(r => (r.Seal, r.Type)));
        }

        [Fact]
        public void Closing_a_container_with_a_seal_not_verified_shows_the_error_and_reports_it_with_a_screenshot()
        {
            using var session = Verification("SEAL-1", "SEAL-2");
            session.Type("tap Iniciar Lectura", "SEAL-1", "type txtContenedor CONT-1", "tap btnVerificar", "Ok");
            // Only SEAL-1 was verified, so closing lists SEAL-2 and sends an x report whose
            // remarks start with ERROR and whose files include a screenshot with _WAR_ in its
            // name.
            Assert.Contains("[alert] Resultado Validación: ERROR: sellos sin verificar en el contenedor CONT-1: SEAL-2", session.Type("No"));
            session.Type("Ok");
            var report = session.Server.Reports.Last();
            Assert.Equal("x", report.Type);
            Assert.StartsWith("ERROR", report.Remarks);
            Assert.Contains(report.Files, file => file.Contains("_WAR_"));

            // Verifying again returns to the more-seals question, and with the server stopped,
            // closing ends in a communication alert.
            Assert.Contains("[alert] ¿Existen mas sellos?", session.Type("tap btnVerificar", "Ok"));
            session.StopServer();
            Assert.Contains("[alert] Fallo de comunicación", session.Type("No"));
        }

        [Fact]
        public void A_container_that_does_not_match_is_reported_with_a_screenshot()
        {
            using var session = Verification("SEAL-1");
            Assert.Contains("[alert] Datos Errados", session.Type("tap Iniciar Lectura", "SEAL-1", "type txtContenedor CONT-9", "tap btnVerificar"));
            Assert.Contains("[ERROR] Número de contenedor no coincide", session.Type("Ok", "list"));
            var report = Assert.Single(session.Server.Reports);
            // The report keeps the stored container CONT-1 beside the typed CONT-9 and carries two
            // files.
            Assert.Equal(("w", "CONT-1", "CONT-9", 2), (report.Type, report.Container, report.CheckedContainer, report.Files.Count));
            session.StopServer();
            Assert.Contains("[alert] Fallo de comunicación", session.Type("tap btnVerificar", "Ok"));
        }

        [Fact]
        public void An_unknown_seal_is_reported_as_not_existing()
        {
            using var session = Verification();
            // A seal the server does not hold is shown as not existing and reported as w with its
            // seal and container.
            Assert.Contains("lblRutaImagen: Este código NO EXISTE en el Sistema.", session.Type("tap Iniciar Lectura", "SEAL-X", "list"));
            Assert.Contains("[alert] Reporte Novedad", session.Type("type txtContenedor CONT-1", "tap btnVerificar"));
            session.Type("Ok");
            var report = Assert.Single(session.Server.Reports);
            Assert.Equal(("w", "SEAL-X", "CONT-1"), (report.Type, report.Seal, report.Container));
            Assert.StartsWith("SELLO NO EXISTE", report.Remarks);

            // A stored capture whose Fecha is not a date makes the lookup report a communication
            // problem instead of a missing seal.
            session.Server.Captures.Add(new StoredCapture { PrimaryNumber = "SEAL-F", ContainerNumber = "CONT-1", Fecha = "sin fecha" });
            string output = session.Type("tap btnRepetir", "tap Iniciar Lectura", "SEAL-F", "list");
            Assert.Contains("lblRutaImagen: Problema de comunicación con el servidor", output);
            Assert.DoesNotContain("NO EXISTE", output);
        }

        [Fact]
        public void Verificar_needs_a_change_a_code_and_a_container_and_looks_up_a_typed_code()
        {
            using var session = Verification("SEAL-1");
            // Before any read, Verificar reports no changes; after that, the code is checked
            // before the container, and a typed code is looked up like a scanned one.
            Assert.Contains("[alert] No hay cambios", session.Type("tap btnVerificar"));
            Assert.Contains("[alert] Código no se pudo leer", session.Type("Ok", "tap Iniciar Lectura", ""));
            Assert.Contains("[alert] Faltan datos: Debe capturar un código", session.Type("Si", "type txtContenedor CONT-1", "tap btnVerificar"));
            Assert.Contains("[alert] Faltan datos: Debe ingresar el Número de Contenedor", session.Type("Aceptar", "type txtCodigo SEAL-1", "type txtContenedor", "tap btnVerificar"));
            Assert.Contains("[alert] Datos Correctos", session.Type("Aceptar", "type txtContenedor CONT-1", "tap btnVerificar"));
        }

        [Fact]
        public void A_novedad_needs_new_remarks_and_a_container_and_marks_the_seal_reported()
        {
            using var session = Verification("SEAL-1");
            session.Type("tap Iniciar Lectura", "SEAL-1");
            // A novedad needs remarks, asks for confirmation when the remarks start with the
            // verification text, and needs a container before it is sent as an x report.
            Assert.Contains("[alert] Ingrese Observación", session.Type("tap Reportar Novedad"));
            Assert.Contains("[alert] Confirme su observación", session.Type("Ok", "type txtRemarks [VERIFICACION OK] bien", "tap Reportar Novedad"));
            Assert.Contains("[alert] Contenedor o Guía", session.Type("Ok", "type txtRemarks Sello roto", "tap Reportar Novedad"));
            Assert.Contains("[alert] Novedad Reportada", session.Type("Ok", "type txtContenedor CONT-1", "tap Reportar Novedad"));
            var report = Assert.Single(session.Server.Reports);
            Assert.Equal(("x", "Sello roto"), (report.Type, report.Remarks));
            // The seal is then marked as reported: sending again finds no changes, and a new read
            // shows it as reported.
            Assert.Contains("[alert] No hay cambios", session.Type("Ok", "tap Reportar Novedad"));
            Assert.Contains("lblRutaImagen: ¡ATENCION! CODIGO REPORTADO", session.Type("Ok", "tap btnRepetir", "tap Iniciar Lectura", "SEAL-1", "list"));
            session.Server.Captures.Add(new StoredCapture { PrimaryNumber = "SEAL-R", ContainerNumber = "CONT-1", Remarks = "REPORTADO en puerto", Fecha = "2026-12-01 08:00:00" });
            // A stored capture whose remarks contain REPORTADO is shown as reported in the same
            // way.
            Assert.Contains("lblRutaImagen: ¡ATENCION! CODIGO REPORTADO", session.Type("tap btnRepetir", "tap Iniciar Lectura", "SEAL-R", "list"));
        }

        [Fact]
        public void Verification_page_buttons_take_photos_open_them_and_lead_elsewhere()
        {
            using var session = Verification("SEAL-1");
            Assert.Contains("check box FlashLight: [x]", session.Type("tick FlashLight", "list"));
            string output = session.Type("tap Iniciar Lectura", "SEAL-1", "tap Agregar Foto", "tap Agregar Foto", "tap Agregar Foto", "tap Agregar Foto");
            Assert.Contains("[alert] Fotos completas", output);
            // The third photo is stored as 7_SEAL-1_F3.jpg under appFenravexMedia and opens in the
            // viewer.
            string photo = Path.Combine(session.AppData, "appFenravexMedia", "7_SEAL-1_F3.jpg");
            Assert.Contains("image newImage: File: " + photo, session.Type("Aceptar", "tap imgFoto3"));
            Assert.Contains("== VerificationPage ==", session.Type("tap Regresar"));
            // btnRepetir resets the result label to three dots.
            Assert.Contains("lblRutaImagen: ...", session.Type("tap btnRepetir"));
            // btnHistorial, answered with Ok, leads back to OptionsPage, and Salir on the
            // verification page returns to LoginPage.
            Assert.Contains("== OptionsPage ==", session.Type("tap btnHistorial", "Ok"));
            Assert.Contains("== LoginPage ==", session.Type("tap btnVerificar", "tap Salir", "Si"));
        }
    }
}
