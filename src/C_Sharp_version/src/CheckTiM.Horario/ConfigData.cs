/*
 * Data contracts for the JSON settings file. MainForm writes a ConfigData when a save succeeds and
 * reads it back at startup. Each grid row is stored as a DaySchedule under its tab key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CheckTiM
{
    // Guarda el estado de la UI (horas y marcas de días) para reabrirla con los mismos valores
    [DataContract]
    public class ConfigData
    {
        [DataMember(Name="jornadaIdx")] public int JornadaIdx;
        [DataMember(Name="modalidadIdx")] public int ModalidadIdx;
        [DataMember(Name="verano")] public bool Verano;
        [DataMember(Name="veranoIni")] public string VeranoIni;
        [DataMember(Name="veranoFin")] public string VeranoFin;
        /// <summary>
        /// Keys are Sem1, Sem2, Sem3 and Verano. Each list holds seven days starting from Monday,
        /// and each day holds four time strings, where an empty string means unset.
        /// </summary>
        [DataMember(Name="horarios")] public Dictionary<string, List<DaySchedule>> Horarios;
        public ConfigData() { Horarios = new Dictionary<string, List<DaySchedule>>(); }
    }

    [DataContract]
    public class DaySchedule
    {
        [DataMember(Name="activo")] public bool Activo;
        [DataMember(Name="horas")] public List<string> Horas;
        public DaySchedule() { Horas = new List<string>(); }
    }
}
