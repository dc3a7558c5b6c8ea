/*
 * Checks how the schedule window reacts to its own controls, without saving. It covers the tabs
 * shown for each shift type and for summer, the time boxes and headers for continuous and split
 * days, the night-shift hint, the copy dialog and the unsaved-changes prompt on exit. Each test
 * opens a fresh window through Ejecutar and reaches controls either by private field name with
 * Campo or by caption with Buscar. Dialogs are answered by handlers registered just before the
 * click that opens them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CheckTiM.Tests
{
    public class VentanaTests : Prueba
    {
        /// <summary>
        /// Returns the tab captions in display order, so the whole tab strip can be compared at
        /// once.
        /// </summary>
        private static string[] Pestanas(MainForm f) { return Campo<TabControl>(f, "Tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray(); }

        [Fact]
        public void Arranca_con_Horario_General_y_los_dias_sin_marcar()
        {
            Ejecutar(f =>
            {
                Assert.Equal("Configuración de Horarios - CheckTiM", f.Text);
                Assert.Equal(new[] { "Horario General" }, Pestanas(f));
                TabPage tab = Campo<TabPage>(f, "TabSem1");
                // Expects one checkbox per weekday, found by its caption.
                foreach (string dia in new[] { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" }) Assert.NotNull(Buscar<CheckBox>(tab, dia));
                GridRowControls lunes = Fila(f, "Sem1", 0);
                // The time boxes stay disabled until their day is ticked, and ticking the day
                // enables both of them.
                Assert.False(lunes.Txt[0].Enabled);
                lunes.Chk.Checked = true;
                Assert.True(lunes.Txt[0].Enabled && lunes.Txt[1].Enabled);
            });
        }

        [Fact]
        public void Jornada_Partida_muestra_la_tarde_y_fija_el_turno()
        {
            Ejecutar(f =>
            {
                ComboBox jornada = Campo<ComboBox>(f, "CmbJornada"), modalidad = Campo<ComboBox>(f, "CmbModalidad");
                TabPage tab = Campo<TabPage>(f, "TabSem1");
                // The rotation is chosen first so the test can show that picking the split day
                // resets it.
                modalidad.SelectedIndex = 1;
                jornada.SelectedIndex = 1;
                Assert.NotNull(Buscar<Label>(tab, "Ent. Mañana"));
                Assert.NotNull(Buscar<Label>(tab, "Sal. Mañana"));
                Assert.True(Buscar<Label>(tab, "Ent. Tarde").Visible && Buscar<Label>(tab, "Sal. Tarde").Visible);
                // A split day forces the shift type back to index 0 and locks the combo.
                Assert.Equal(0, modalidad.SelectedIndex);
                Assert.False(modalidad.Enabled);

                Dia(f, "Sem1", 0, "08:00", "14:00", "16:00", "19:00");
                // Switching back to continuous hides and clears both afternoon boxes, keeps the
                // morning times and unlocks the shift type.
                jornada.SelectedIndex = 0;
                GridRowControls lunes = Fila(f, "Sem1", 0);
                Assert.NotNull(Buscar<Label>(tab, "Entrada"));
                Assert.False(lunes.Txt[2].Visible || lunes.Txt[3].Visible);
                Assert.Equal("", Hora(lunes.Txt[2]) + Hora(lunes.Txt[3]));
                Assert.Equal("08:00", Hora(lunes.Txt[0]));
                Assert.True(modalidad.Enabled);
            });
        }

        [Fact]
        public void Tipo_de_turno_muestra_las_semanas_del_rotativo()
        {
            Ejecutar(f =>
            {
                ComboBox modalidad = Campo<ComboBox>(f, "CmbModalidad");
                // Index 1 adds 'Semana 2' and index 2 adds 'Semana 3'. Index 0 returns to the
                // single tab, captioned 'Horario General'.
                modalidad.SelectedIndex = 1;
                Assert.Equal(new[] { "Semana Actual", "Semana 2" }, Pestanas(f));
                modalidad.SelectedIndex = 2;
                Assert.Equal(new[] { "Semana Actual", "Semana 2", "Semana 3" }, Pestanas(f));
                modalidad.SelectedIndex = 0;
                Assert.Equal(new[] { "Horario General" }, Pestanas(f));
            });
        }

        [Fact]
        public void Verano_anade_su_pestana_y_sus_fechas()
        {
            Ejecutar(f =>
            {
                CheckBox verano = Campo<CheckBox>(f, "ChkVerano");
                verano.Checked = true;
                Assert.Equal(new[] { "Horario General", "Jornada de Verano" }, Pestanas(f));
                Assert.True(Campo<DateTimePicker>(f, "DtpVeranoIni").Visible && Campo<DateTimePicker>(f, "DtpVeranoFin").Visible);
                TabPage tabVerano = Campo<TabPage>(f, "TabVerano");
                // Visible reads false for controls on a page that is not shown, so the summer tab
                // is selected before their visibility is checked.
                Campo<TabControl>(f, "Tabs").SelectedTab = tabVerano;
                Assert.True(Fila(f, "Verano", 0).Txt[1].Visible);
                // While the day is continuous, the summer grid shows only entry and exit.
                Assert.False(Fila(f, "Verano", 0).Txt[2].Visible);
                Assert.False(Buscar<Label>(tabVerano, "Ent. Tarde").Visible);

                // Unticking removes the summer tab and hides its date pickers again.
                verano.Checked = false;
                Assert.Equal(new[] { "Horario General" }, Pestanas(f));
                Assert.False(Campo<DateTimePicker>(f, "DtpVeranoIni").Visible);
            });
        }

        [Fact]
        public void Turno_de_noche_avisa_de_la_salida_al_dia_siguiente()
        {
            Ejecutar(f =>
            {
                // The shift from 22:00 to 06:00 ends earlier in the day than it starts, so the
                // exit is flagged as next day. Tuesday's 08:00 to 15:00 is not flagged.
                Dia(f, "Sem1", 0, "22:00", "06:00");
                Dia(f, "Sem1", 1, "08:00", "15:00");
                GridRowControls lunes = Fila(f, "Sem1", 0);
                Assert.True(lunes.LblNoche.Visible);
                Assert.Equal("(Salida día siguiente)", lunes.LblNoche.Text);
                Assert.False(Fila(f, "Sem1", 1).LblNoche.Visible);

                // The hint is hidden in split mode and comes back on switching to continuous;
                // unticking the day hides it too.
                Campo<ComboBox>(f, "CmbJornada").SelectedIndex = 1;
                Assert.False(lunes.LblNoche.Visible);
                Campo<ComboBox>(f, "CmbJornada").SelectedIndex = 0;
                Assert.True(lunes.LblNoche.Visible);
                lunes.Chk.Checked = false;
                Assert.False(lunes.LblNoche.Visible);
            });
        }

        [Fact]
        public void Copiar_horario_a_los_dias_marcados()
        {
            Ejecutar(f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                Button copiar = Buscar<Button>(Campo<TabPage>(f, "TabSem1"), "Copiar horario a otros días...");
                bool origenBloqueado = true;
                // Set up before the click because the copy dialog is modal. Monday is the source
                // day, so its checkbox is expected to be disabled in the dialog.
                Cuando("Copiar horario a otros días", dlg =>
                {
                    origenBloqueado = !Buscar<CheckBox>(dlg, "Lunes").Enabled;
                    Buscar<CheckBox>(dlg, "Martes").Checked = true;
                    Buscar<CheckBox>(dlg, "Viernes").Checked = true;
                    Pulsar(dlg, "Aplicar copia");
                });
                copiar.PerformClick();
                Assert.True(origenBloqueado);
                // Days 1 and 4 are Tuesday and Friday, the days ticked in the dialog; Wednesday
                // (2) must stay unticked.
                foreach (int d in new[] { 1, 4 })
                    Assert.Equal("True 08:00 15:00", Fila(f, "Sem1", d).Chk.Checked + " " + Hora(Fila(f, "Sem1", d).Txt[0]) + " " + Hora(Fila(f, "Sem1", d).Txt[1]));
                Assert.False(Fila(f, "Sem1", 2).Chk.Checked);

                // Cancelling after ticking every day must copy nothing.
                Cuando("Copiar horario a otros días", dlg =>
                {
                    Buscar<CheckBox>(dlg, "Seleccionar todos los días").Checked = true;
                    Pulsar(dlg, "Cancelar");
                });
                copiar.PerformClick();
                Assert.False(Fila(f, "Sem1", 2).Chk.Checked);
            });
        }

        [Fact]
        public void Cerrar_con_cambios_pregunta_si_guardar()
        {
            Aviso sinCambios = null;
            Ejecutar(f =>
            {
                // With no changes, 'Salir' closes without asking. This answer never fires, and
                // Respondido stays false once Ejecutar disposes it.
                sinCambios = Responder("Cambios sin guardar", "Cancel");
                Pulsar(f, "Salir");
            });
            Assert.False(sinCambios.Respondido);

            bool sigueAbierta = false;
            Aviso no = null;
            Ejecutar(f =>
            {
                Dia(f, "Sem1", 0, "08:00", "15:00");
                // 'Cancel' keeps the window open. Each answer fires only once, so the second click
                // registers a new one.
                Aviso cancelar = Responder("Cambios sin guardar", "Cancel");
                Pulsar(f, "Salir");
                sigueAbierta = cancelar.Respondido && f.Visible;
                no = Responder("Cambios sin guardar", "No");
                Pulsar(f, "Salir");
                // After 'No' the window closes without saving. No configuration file appears, and
                // Ejecutar skips its own closing step.
                Assert.False(f.Visible);
            });
            Assert.True(sigueAbierta);
            Assert.True(no.Respondido);
            Assert.False(File.Exists(ConfigFile));
        }
    }
}
