/*
 * Keeps the last logged-in users in a local SQLite table through one shared instance that
 * Inicializador must create first. AddUser replaces the row for a user id and stores a PBKDF2 hash
 * of the password, salted with the email. GetLastLoginUser finds a row by email and the hash of
 * the typed password for offline login. Methods catch exceptions and put the message in
 * EstadoMensaje instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SQLite;

namespace appFenravexSealCheck.Models
{
    public class UserRepsitory
    {
        /// <summary>
        /// The instance's only connection; it is closed when Inicializador replaces the instance.
        /// </summary>
        SQLiteConnection con;

        // Implementar el SINGLETON
        private static UserRepsitory instancia;

        /// <summary>
        /// Holds the last row-count or exception message and is overwritten on every call.
        /// </summary>
        public String EstadoMensaje;

        /// <summary>
        /// Throws until Inicializador has run.
        /// </summary>
        public static UserRepsitory Instancia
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
        /// A null path throws. A repeat call closes the old connection and opens a new instance.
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

            instancia = new UserRepsitory(filename);
        }


        /// <summary>
        /// Opens the database file and creates the user table if it is missing.
        /// </summary>
        private UserRepsitory(String dbPath)
        {
            con = new SQLiteConnection(dbPath);
            con.CreateTable<User>();
        }

        /// <summary>
        /// Acts as an upsert: it deletes any row with this id, then inserts a fresh one. The return
        /// value is Insert's count, normally 1, or 0 if the delete throws. If only the insert
        /// throws, the value Delete reported is returned.
        /// </summary>
        public int AddUser(int id, int idsupervisor, string username, string email, string password, int idrol, string nombreRol, string foto, int estado, int etapacuenta, int flagrecordar, string location, string desclocation)
        {
            int filas = 0;
            try
            {
                // Delete matches on the primary key alone, so only Id matters in this object.
                filas = con.Delete(new User()
                {
                    Id = id,
                    Idsupervisor = idsupervisor,
                    Username = username,
                    Email = email,
                    Otd = password,
                    IdRol = idrol,
                    NombreRol = nombreRol,
                    Foto = foto,
                    Estado = estado,
                    EtapaCuenta = etapacuenta,
                    FlagRecordar = flagrecordar,
                    Fecha = DateTime.Now
                });
                // Only the hash goes into Otd. Fecha gets the current time, which the offline
                // login expiry checks.
                filas = con.Insert(new User()
                {
                    Id = id,
                    Idsupervisor = idsupervisor,
                    Username = username,
                    Email = email,
                    Otd = Hash(email, password),
                    IdRol = idrol,
                    NombreRol = nombreRol,
                    Foto = foto,
                    Estado = estado,
                    EtapaCuenta = etapacuenta,
                    FlagRecordar = flagrecordar,
                    Location = location,
                    DescLocation = desclocation,
                    Fecha = DateTime.Now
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
        /// Hashes the typed password the same way AddUser did, so the SQL equality can match. It
        /// returns a copy of the first matching row, or null when none matches or the query fails.
        /// </summary>
        public User GetLastLoginUser(string email, string password)
        {
            try
            {


                foreach (var registro in con.Query<User>("SELECT * FROM user WHERE Email= ? AND Otd = ?", email, Hash(email, password)))
                {
                    User objUser = new User()
                    {
                        Id = registro.Id,
                        Idsupervisor = registro.Idsupervisor,
                        Username = registro.Username,
                        Email = registro.Email,
                        Otd = registro.Otd,
                        IdRol = registro.IdRol,
                        NombreRol = registro.NombreRol,
                        Foto = registro.Foto,
                        Location = registro.Location,
                        DescLocation = registro.DescLocation,
                        Estado  = registro.Estado,
                        EtapaCuenta = registro.EtapaCuenta,
                        FlagRecordar = registro.FlagRecordar,
                        Fecha = registro.Fecha
                    };
                    return objUser;
                }
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// The device keeps no password: Otd holds a PBKDF2 hash of it, salted with the email, which the offline
        /// sign-in compares with the hash of the typed password.
        /// </summary>
        static string Hash(string email, string password)
        {
            // The salt is a fixed prefix plus the email, and there are 10000 iterations; a null
            // password counts as "". The 32 bytes of output become a 44-character Base64 string.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", Encoding.UTF8.GetBytes("appFenravexSealCheck:" + email), 10000))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        /// <summary>
        /// The query returned by Table runs when the caller enumerates it, so errors at that point
        /// are not caught here.
        /// </summary>
        public IEnumerable<User> GetAllUsers()
        {
            try
            {

                return con.Table<User>();
            }
            catch (Exception ex)
            {
                EstadoMensaje = ex.Message;
            }
            return Enumerable.Empty<User>();
        }

    }
}
