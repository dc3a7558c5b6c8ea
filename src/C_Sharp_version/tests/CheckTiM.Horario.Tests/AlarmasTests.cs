/*
 * Checks the saving side of the schedule window. Each test drives a real MainForm through
 * Ejecutar, fills the day grid and presses 'Guardar y Programar Alarmas'. It then inspects the
 * task files the scheduler stub wrote and the saved configuration file. Alarmas() turns every task
 * into a sorted 'days|weeks|start|end' line, so the expected triggers are built with Alarma and
 * compared as a SortedSet. In every expected value the alarm falls five minutes before its clock
 * time, and a time shared by several days becomes a single task whose day mask adds those days
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CheckTiM.Tests
{
    public class AlarmasTests : Prueba
    {
        // Guarda con 'Guardar y Programar Alarmas' y devuelve el aviso de éxito
        private static Aviso Guardar(MainForm f)
        {
            Aviso exito = Responder("CheckTiM", "OK");
            Pulsar(f, "Guardar y Programar Alarmas");
            Assert.True(exito.Respondido, "no se guardó");
            return exito;
        }

        /// <summary>
        /// Turns on the summer schedule and sets its first and last dates. Its day rows, under the
        /// 'Verano' key, still have to be filled with Dia.
        /// </summary>
        private static void Verano(MainForm f, DateTime ini, DateTime fin)
        {
            Campo<CheckBox>(f, "ChkVerano").Checked = true;
            Campo<DateTimePicker>(f, "DtpVeranoIni").Value = ini;
            Campo<DateTimePicker>(f, "DtpVeranoFin").Value = fin;
        }

        [Fact]
        public void Guardar_programa_las_alarmas_y_la_configuracion()
        {
            Aviso exito = null;
            Ejecutar(f =>
            {
                // Days 0 to 4 are Monday to Friday with the same two times, so they are expected
                // to merge into just two tasks, one per time.
                for (int d = 0; d < 5; d++) Dia(f, "Sem1", d, "08:00", "15:00");
                exito = Guardar(f);
            });
            Assert.Contains("(2 alarmas creadas)", exito.Texto);
            var tareas = Tareas();
            Assert.Equal(new[] { "CheckTiM_Alarma_1", "CheckTiM_Alarma_2" }, new SortedSet<string>(tareas.Keys));
            // Mask 62 is the Task Scheduler DaysOfWeek sum for Monday to Friday (2+4+8+16+32,
            // where Sunday is 1 and Saturday is 64). The times 08:00 and 15:00 become 07:55 and
            // 14:55, starting from this week's Monday with no end date.
            Assert.Equal(new SortedSet<string> { Alarma(62, 1, LunesActual.AddHours(7).AddMinutes(55)), Alarma(62, 1, LunesActual.AddHours(14).AddMinutes(55)) }, Alarmas());
            foreach (var t in tareas.Values)
            {
                // The tasks must launch the running executable itself, here the test host process
                // that loaded MainForm, with the '--alarma' argument.
                Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, t["Path"]);
                Assert.Equal("--alarma", t["Arguments"]);
            }
            // A continuous day still stores four time slots, with the two afternoon slots left
            // empty.
            Assert.Contains("\"horas\":[\"08:00\",\"15:00\",\"\",\"\"]", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Verano_Rotativo_y_Partida_dan_sus_alarmas()
        {
            DateTime l = LunesActual;

            // Verano: el horario normal acaba el día antes, el de verano dura hasta su fin y el normal vuelve después
            DateTime ini = DateTime.Now.Date.AddDays(20), fin = ini.AddDays(40);
            Ejecutar(f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Verano(f, ini, fin);
                Dia(f, "Verano", 0, "07:00", "14:00");
                Guardar(f);
            });
            // The summer times 06:55 and 13:55 run from ini until fin at 23:59:59. The normal
            // 07:55 and 14:55 run from this Monday until the day before ini, then start again on
            // the day after fin with no end. Each start boundary keeps the Monday-only mask 2,
            // even when ini falls on another weekday.
            Assert.Equal(new SortedSet<string> {
                Alarma(2, 1, ini.AddHours(6).AddMinutes(55), fin),
                Alarma(2, 1, ini.AddHours(13).AddMinutes(55), fin),
                Alarma(2, 1, l.AddHours(14).AddMinutes(55), ini.AddDays(-1)),
                Alarma(2, 1, l.AddHours(7).AddMinutes(55), ini.AddDays(-1)),
                Alarma(2, 1, fin.AddDays(1).AddHours(14).AddMinutes(55)),
                Alarma(2, 1, fin.AddDays(1).AddHours(7).AddMinutes(55)) }, Alarmas());

            // Each scenario deletes the saved configuration, because a new window would otherwise
            // load the previous scenario's settings.
            File.Delete(ConfigFile);
            // Verano ya pasado: no da alarmas de verano y el horario normal empieza esta semana
            Ejecutar(f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Verano(f, DateTime.Now.Date.AddDays(-60), DateTime.Now.Date.AddDays(-20));
                Dia(f, "Verano", 0, "07:00", "14:00");
                Guardar(f);
            });
            // A summer range that lies wholly in the past yields only the two normal alarms, with
            // no split and no end date.
            Assert.Equal(new SortedSet<string> { Alarma(2, 1, l.AddHours(7).AddMinutes(55)), Alarma(2, 1, l.AddHours(14).AddMinutes(55)) }, Alarmas());

            File.Delete(ConfigFile);
            // Rotativo de 2 semanas: cada semana empieza en su lunes y se repite cada 2; la salida del domingo noche cae en la semana siguiente,
            // y la alarma de la entrada del lunes a las 00:02, en el domingo de la semana anterior
            Ejecutar(f =>
            {
                // Index 1 of the shift type combo is the two-week rotation, which adds the 'Sem2'
                // grid.
                Campo<ComboBox>(f, "CmbModalidad").SelectedIndex = 1;
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Dia(f, "Sem2", 0, "00:02", "08:00");
                Dia(f, "Sem2", 6, "22:00", "06:00");
                Guardar(f);
            });
            // Sem2's Monday entry at 00:02, minus five minutes, is Sunday 23:57 of Sem1's week. So
            // that trigger starts this Monday at 23:57 with Sunday mask 1 and first fires six days
            // later. Sem2's Sunday-night exit at 06:00 lands on the next cycle's Monday, l+14, at
            // 05:55. Every trigger repeats every 2 weeks.
            Assert.Equal(new SortedSet<string> {
                Alarma(1, 2, l.AddHours(23).AddMinutes(57)),
                Alarma(2, 2, l.AddDays(7).AddHours(7).AddMinutes(55)),
                Alarma(1, 2, l.AddDays(7).AddHours(21).AddMinutes(55)),
                Alarma(2, 2, l.AddHours(7).AddMinutes(55)),
                Alarma(2, 2, l.AddHours(14).AddMinutes(55)),
                Alarma(2, 2, l.AddDays(14).AddHours(5).AddMinutes(55)) }, Alarmas());

            File.Delete(ConfigFile);
            // Jornada partida: cuatro fichajes al día; la tarde en blanco no da alarmas
            Ejecutar(f =>
            {
                // Index 1 of the workday combo is the split day, which brings in the afternoon
                // boxes Txt[2] and Txt[3].
                Campo<ComboBox>(f, "CmbJornada").SelectedIndex = 1;
                Dia(f, "Sem1", 0, "08:00", "14:00", "16:00", "19:00");
                Dia(f, "Sem1", 1, "08:00", "14:00");
                Guardar(f);
            });
            // The morning times are shared by Monday and Tuesday, so they merge into mask 6 (2+4).
            // The afternoon alarms carry only Monday's mask 2, because Tuesday's afternoon is
            // blank.
            Assert.Equal(new SortedSet<string> {
                Alarma(2, 1, l.AddHours(15).AddMinutes(55)),
                Alarma(2, 1, l.AddHours(18).AddMinutes(55)),
                Alarma(6, 1, l.AddHours(7).AddMinutes(55)),
                Alarma(6, 1, l.AddHours(13).AddMinutes(55)) }, Alarmas());
        }

        [Fact]
        public void Las_comprobaciones_impiden_guardar()
        {
            // Runs one refused save in a fresh window. The expected warning must be answered and
            // the form must stay open, and afterwards no task and no configuration file may exist.
            Action<string, string, Action<MainForm>> caso = (titulo, texto, preparar) =>
            {
                Aviso aviso = null;
                Ejecutar(f =>
                {
                    preparar(f);
                    aviso = Responder(titulo, "OK");
                    Pulsar(f, "Guardar y Programar Alarmas");
                    // This runs once the click returns, which happens only after the modal warning
                    // has been answered.
                    Assert.True(f.Visible);
                });
                Assert.True(aviso.Respondido, titulo);
                Assert.Contains(texto, aviso.Texto);
                Assert.Empty(Tareas());
                Assert.False(File.Exists(ConfigFile));
            };
            caso("Sin horarios seleccionados", "No has marcado ningún día", f => { });
            caso("Turno rotativo incompleto", "pestaña 'Semana 2'", f =>
            {
                Campo<ComboBox>(f, "CmbModalidad").SelectedIndex = 1;
                Dia(f, "Sem1", 0, "08:00", "15:00");
            });
            caso("Horario de verano vacío", "Jornada de Verano", f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Campo<CheckBox>(f, "ChkVerano").Checked = true;
            });
            // An invalid hour is refused with a message that names both the time and the day. The
            // next case shows that minutes in the afternoon slot are checked as well.
            caso("Error de formato", "Revisa la hora '25:00' en Lunes", f => Dia(f, "Sem1", 0, "25:00", "15:00"));
            caso("Error de formato", "Revisa la hora de tarde '16:75' en Lunes", f =>
            {
                Campo<ComboBox>(f, "CmbJornada").SelectedIndex = 1;
                Dia(f, "Sem1", 0, "08:00", "14:00", "16:75", "19:00");
            });
            caso("Fechas incorrectas", "fecha de fin de verano", f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                // A summer end equal to its start counts as wrong dates, so the end has to fall
                // after the start.
                Verano(f, DateTime.Now.Date.AddDays(20), DateTime.Now.Date.AddDays(20));
                Dia(f, "Verano", 0, "07:00", "14:00");
            });
        }

        [Fact]
        public void Al_reabrir_vuelve_la_configuracion_guardada()
        {
            DateTime ini = DateTime.Now.Date.AddDays(20), fin = ini.AddDays(40);
            Ejecutar(f =>
            {
                // Index 2 is the three-week rotation, so the grids Sem1, Sem2 and Sem3 all exist.
                Campo<ComboBox>(f, "CmbModalidad").SelectedIndex = 2;
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Dia(f, "Sem2", 1, "14:00", "22:00");
                Dia(f, "Sem3", 6, "22:00", "06:00");
                Verano(f, ini, fin);
                Dia(f, "Verano", 4, "07:00", "14:00");
                Guardar(f);
            });
            // The second window reads the saved file back. The picker values are compared by date
            // only.
            Ejecutar(f =>
            {
                Assert.Equal(2, Campo<ComboBox>(f, "CmbModalidad").SelectedIndex);
                Assert.True(Campo<CheckBox>(f, "ChkVerano").Checked);
                Assert.Equal(ini, Campo<DateTimePicker>(f, "DtpVeranoIni").Value.Date);
                Assert.Equal(fin, Campo<DateTimePicker>(f, "DtpVeranoFin").Value.Date);
                Assert.True(Fila(f, "Sem3", 6).Chk.Checked);
                Assert.Equal("22:00 06:00", Hora(Fila(f, "Sem3", 6).Txt[0]) + " " + Hora(Fila(f, "Sem3", 6).Txt[1]));
                Assert.Equal("07:00", Hora(Fila(f, "Verano", 4).Txt[0]));
                // A day that was never ticked must come back unticked.
                Assert.False(Fila(f, "Sem1", 1).Chk.Checked);

                // Jornada partida con su tarde
                Campo<ComboBox>(f, "CmbJornada").SelectedIndex = 1;
                Dia(f, "Sem1", 0, "08:00", "14:00", "16:00", "19:00");
                // This save is made in split mode, so the third window can check that the
                // afternoon slot was stored and reloaded.
                Guardar(f);
            });
            Ejecutar(f =>
            {
                Assert.Equal(1, Campo<ComboBox>(f, "CmbJornada").SelectedIndex);
                Assert.Equal("16:00", Hora(Fila(f, "Sem1", 0).Txt[2]));
                // The afternoon box must be shown again, not just hold its value.
                Assert.True(Fila(f, "Sem1", 0).Txt[2].Visible);
            });
        }

        [Fact]
        public void Borrar_programaciones_quita_las_alarmas_y_la_configuracion()
        {
            // Saving first leaves two tasks and a configuration file for the delete button to
            // remove.
            Ejecutar(f => { Dia(f, "Sem1", 0, "08:00", "15:00"); Guardar(f); });
            Ejecutar(f =>
            {
                // Answering 'No' to the confirmation must leave the tasks, the file and the grid
                // untouched.
                Aviso no = Responder("Confirmar borrado completo", "No");
                Pulsar(f, "Borrar programaciones anteriores");
                Assert.True(no.Respondido);
                Assert.Equal(2, Tareas().Count);
                Assert.True(File.Exists(ConfigFile));
                Assert.True(Fila(f, "Sem1", 0).Chk.Checked);

                // Each Aviso answers only once, so the second click needs fresh answers, both for
                // the confirmation and for the closing 'CheckTiM' message.
                Responder("Confirmar borrado completo", "Yes");
                Aviso hecho = Responder("CheckTiM", "OK");
                Pulsar(f, "Borrar programaciones anteriores");
                Assert.True(hecho.Respondido);
                Assert.Empty(Tareas());
                Assert.False(File.Exists(ConfigFile));
                Assert.False(Fila(f, "Sem1", 0).Chk.Checked);
                // A cleared time box reads back through Hora as an empty string.
                Assert.Equal("", Hora(Fila(f, "Sem1", 0).Txt[0]));
            });
        }

        [Fact]
        public void Desinstalar_borra_las_tareas_y_la_carpeta()
        {
            Ejecutar(f => { Dia(f, "Sem1", 0, "08:00", "15:00"); Guardar(f); });
            Assert.Equal(2, Tareas().Count);
            // Called directly with the uninstall argument, outside Ejecutar, so no window script
            // or watchdog timer is involved.
            Main("--desinstalar");
            // The stub keeps one directory per scheduler folder, so the CheckTiM folder itself
            // must be gone, not merely emptied.
            Assert.False(Directory.Exists(CarpetaTareas));
        }
    }
}
