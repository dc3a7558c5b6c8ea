/*
 * Defines settings types marked for data-contract serialization, and a plain holder that groups
 * the form controls for one day's row.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace CheckTiM
{
    [DataContract]
    public class DaySchedule
    {
        [DataMember] public bool Activo { get; set; }
        [DataMember] public List<string> Horas { get; set; }
        /// <summary>
        /// Starts each day with four empty time slots. Data-contract deserialization does not run
        /// constructors, so a loaded object whose data lacks Horas keeps it null.
        /// </summary>
        public DaySchedule() { Horas = new List<string> { "", "", "", "" }; }
    }

    [DataContract]
    public class ConfigData
    {
        [DataMember] public int JornadaIdx { get; set; }
        [DataMember] public int ModalidadIdx { get; set; }
        [DataMember] public bool Verano { get; set; }
        [DataMember] public string VeranoIni { get; set; }
        [DataMember] public string VeranoFin { get; set; }
        [DataMember] public Dictionary<string, List<DaySchedule>> Horarios { get; set; }
        public ConfigData()
        {
            // For the same reason, this empty dictionary exists only for objects built in code,
            // not for deserialized ones.
            Horarios = new Dictionary<string, List<DaySchedule>>();
        }
    }

    public class GridRowControls
    {
        public string DiaEs { get; set; }
        public string DiaEn { get; set; }
        public CheckBox Chk { get; set; }
        public MaskedTextBox[] Txt { get; set; }
        public Label LblNoche { get; set; }
        /// <summary>
        /// Stored with the row's controls; this type only holds it and never invokes it.
        /// </summary>
        public Action ActualizarNoche { get; set; }
    }
}
