/*
 * Defines one row of the local user table, keyed by the server's user id. It holds the last
 * successful login, with the password kept only as a hash in Otd. Fecha records when the row was
 * written and decides whether the offline login is still valid.
 */
using System;
using SQLite;

namespace appFenravexSealCheck.Models
{
    [Table("user")]
    public class User
    {
        /// <summary>
        /// AddUser deletes and reinserts by this key, so each user id has at most one row.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public int Idsupervisor { get; set; }
        [MaxLength(250)]
        public string Username { get; set; }
        [MaxLength(250)]
        public string Email { get; set; }
        [MaxLength(50)]
        public string Otd { get; set; }
        public int IdRol { get; set; }
        [MaxLength(50)]
        public string NombreRol { get; set; }
        [MaxLength(50)]
        public string Foto { get; set; }
        public int Estado { get; set; }
        public int EtapaCuenta { get; set; }
        [MaxLength(500)]
        public string Remarks { get; set; }
        [MaxLength(200)]
        public string Location { get; set; }
        [MaxLength(500)]
        public string DescLocation { get; set; }
        /// <summary>
        /// Stored as 1 when the remember checkbox was ticked and 0 otherwise.
        /// </summary>
        public int FlagRecordar { get; set; } // 1 recordar 0 no recordar
        /// <summary>
        /// Set to the time of writing by AddUser; offline login is refused once it is a day or more
        /// old.
        /// </summary>
        public DateTime Fecha { get; set; }

    }

}
