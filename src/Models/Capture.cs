using System;
using SQLite;

namespace appFenravexSealCheck.Models
{
    [Table("capture")]
    public class Capture
    {
        public int IdUser { get; set; } // id user
        public int IdSupervisor { get; set; } // id del supervisor de user
        [MaxLength(50)]
        public string PrimaryNumber { get; set; } // numero primario del SELLO
        [MaxLength(50)]
        public string ReplacedPrimaryNumber { get; set; } // shipment o numero primary si es envio 2 o 3
        [MaxLength(50)]
        public string ContainerNumber { get; set; } // numero del CONTAINER
        [MaxLength(300)]
        public string Remarks { get; set; } // Cliente o shipper
        [MaxLength(500)]
        public string FotoSello { get; set; } // codigo barra del sello
        [MaxLength(200)]
        public string Location { get; set; }
        [MaxLength(500)]
        public string DescLocation { get; set; }
        /// <summary>
        /// Fecha is the key, set to DateTime.Now by AddCapture; a second row with the same value
        /// makes Insert fail and the repository return 0.
        /// </summary>
        [PrimaryKey]
        public DateTime Fecha { get; set; } // fecha creacion del registro
        /// 0 No enviado
        /// 1 Enviado
        public int FlagEnviado { get; set; } 
        /// ic_LoadOff -  ic_LoadOk
        [MaxLength(20)]
        public string IconoEnviado { get; set; } 
        public DateTime FechaEnvio { get; set; } // fecha última vez que fue enviado al servidor
        [MaxLength(500)]
        public string Foto1 { get; set; }
        [MaxLength(500)]
        public string Foto2 { get; set; }
        [MaxLength(500)]
        public string Foto3 { get; set; }
        /// <summary>
        /// 1 shown, 0 hidden; set by ShowOrHideGetAllCaptures, and 0 for rows AddCapture creates.
        /// </summary>
        public int IsVisible { get; set; }

    }
}
