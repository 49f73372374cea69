/*
 * Keeps seal captures in a local SQLite table through one shared instance, which Inicializador
 * must create before Instancia is used. The table's primary key is the capture's Fecha. Every
 * insert or update sets IconoEnviado from FlagEnviado, so the icon follows the sent flag. Writes
 * return the number of rows affected, and queries return null on error; both catch exceptions and
 * put the message in EstadoMensaje instead of throwing. The per-user queries list the newest
 * capture first.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace appFenravexSealCheck.Models
{
    public class CaptureRepository
    {

        /// <summary>
        /// The instance's only connection; Inicializador closes it when it replaces the instance.
        /// </summary>
        SQLiteConnection con;

        // Implementar el SINGLETON
        private static CaptureRepository instancia;

        /// <summary>
        /// Holds the text of the last outcome: a row-count message or an exception message. Every
        /// call overwrites it, so read it right after the call of interest.
        /// </summary>
        public String EstadoMensaje;

        /// <summary>
        /// Throws until Inicializador has run.
        /// </summary>
        public static CaptureRepository Instancia
        {
            get
            {
                if (instancia == null)
                {
                    throw new Exception("Debe llamar al inicializador");
                }
                return instancia;
            }
        }

        /// <summary>
        /// A null path throws. A repeat call closes the old connection before opening the new one,
        /// so any reference kept to the old instance is left with a closed connection.
        /// </summary>
        public static void Inicializador(String filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException();
            }
            if (instancia != null)
            {
                instancia.con.Close();
            }

            instancia = new CaptureRepository(filename);
        }

        
        /// <summary>
        /// Opens the database file and creates the capture table if it is missing.
        /// </summary>
        private CaptureRepository(String dbPath)
        {
            con = new SQLiteConnection(dbPath);
            con.CreateTable<Capture>();
        }

        /// <summary>
        /// Fecha is set to DateTime.Now and is the primary key, so two inserts with the same
        /// timestamp collide: Insert throws, 0 is returned and the message is kept. DescLocation
        /// and IsVisible keep their defaults.
        /// </summary>
        public int AddCapture(int idUser, int idSupervisor, string primaryNumber, string replacedPrimaryNumber,
            string containerNumber, string remarks, string fotoSello, string location,
            int flagEnviado, DateTime fechaEnvio, string foto1, string foto2, string foto3)
        {
            int filas = 0;
            // Any flag other than 0 (1 or 2, for example) keeps "ic_LoadOk"; only 0 gives
            // "ic_LoadOff".
            string iconEnviado = "ic_LoadOk";
            try
            {
                if (flagEnviado == 0)
                {
                    iconEnviado = "ic_LoadOff";
                }
                filas = con.Insert(new Capture()
                {
                    IdUser = idUser,
                    IdSupervisor = idSupervisor,
                    PrimaryNumber = primaryNumber,
                    ReplacedPrimaryNumber = replacedPrimaryNumber,
                    ContainerNumber = containerNumber,
                    Remarks = remarks,
                    FotoSello = fotoSello,
                    Location = location,
                    Fecha = DateTime.Now,
                    FlagEnviado = flagEnviado,
                    IconoEnviado = iconEnviado,
                    FechaEnvio = fechaEnvio,
                    Foto1 = foto1,
                    Foto2 = foto2,
                    Foto3 = foto3
                });
                EstadoMensaje = string.Format("Cantidad de registros afectados: {0}", filas);
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return filas;
        }

        /// <summary>
        /// Sets the icon on the caller's object before inserting it, and uses the caller's Fecha as
        /// the key.
        /// </summary>
        public int AddCaptureObj(Capture objCapture)
        {
            int filas = 0;
            string iconEnviado = "ic_LoadOk";
            try
            {
                if (objCapture.FlagEnviado == 0)
                {
                    iconEnviado = "ic_LoadOff";
                }
                objCapture.IconoEnviado = iconEnviado;
                filas = con.Insert(objCapture);
                EstadoMensaje = string.Format("Cantidad de registros afectados: {0}", filas);
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return filas;
        }

        /// <summary>
        /// Update finds the row by Fecha, so it returns 0 when no row has that timestamp. The icon
        /// is recomputed here as well.
        /// </summary>
        public int UpdateCaptureObj(Capture objCapture)
        {
            int filas = 0;
            string iconEnviado = "ic_LoadOk";
            try
            {
                if (objCapture.FlagEnviado == 0)
                {
                    iconEnviado = "ic_LoadOff";
                }
                objCapture.IconoEnviado = iconEnviado;
                filas = con.Update(objCapture);
                EstadoMensaje = string.Format("Cantidad de registros afectados: {0}", filas); 
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return filas;
        }

        /// <summary>
        /// The row is matched by its Fecha key alone.
        /// </summary>
        public int DeleteCaptureObj(Capture objCapture)
        {
            int filas = 0;
            try
            {
                filas = con.Delete(objCapture);
                EstadoMensaje = string.Format("Cantidad de registros afectados: {0}", filas); 
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return filas;
        }


        /// <summary>
        /// Only unsent rows (FlagEnviado = 0) are returned. No matches give an empty list, while an
        /// error gives null.
        /// </summary>
        public IList<Capture> GetCapturesOffline(int idUser)
        {
            try
            {
                return con.Query<Capture>("SELECT * FROM capture WHERE IdUser= ? AND FlagEnviado = 0 Order by Fecha desc", idUser);
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return null;
        }

        public IList<Capture> GetAllCaptures(int idUser)
        {
            try
            {

                return con.Query<Capture>("SELECT * FROM capture WHERE IdUser= ? Order by Fecha desc", idUser);
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Sets IsVisible to 1 or 0 on every row for this user and container, then returns all of
        /// the user's captures, not only that container's.
        /// </summary>
        public IList<Capture> ShowOrHideGetAllCaptures(int idUser, string nc, bool visible)
        {
            try
            {
                var lstCaptura = con.Query<Capture>("SELECT * FROM capture WHERE IdUser= ? AND ContainerNumber = ? Order by Fecha desc", idUser, nc);
                foreach (var item in lstCaptura)
                {
                    if (visible==true)
                    {
                        item.IsVisible = 1;
                    }
                    else
                    {
                        item.IsVisible = 0;
                    }
                    // UpdateCaptureObj catches its own errors, so one failed row does not stop the
                    // loop. Only the last outcome remains in EstadoMensaje.
                    UpdateCaptureObj(item);
                }

                return GetAllCaptures(idUser);
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return null;
        }

    }
}
