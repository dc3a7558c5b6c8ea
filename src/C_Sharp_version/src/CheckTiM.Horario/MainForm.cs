/*
 * Provides a Windows Forms dialog where the user enters weekly clock-in and clock-out times. It
 * turns those times into weekly Windows Task Scheduler tasks that rerun this same executable with
 * --alarma five minutes before each time. The constructor builds four seven-row grids (Sem1, Sem2,
 * Sem3, Verano), whose controls are reached by tab key through ControlesCuadricula and
 * CabecerasCuadricula, then loads the saved JSON and snapshots the form state. GuardarYProgramar
 * validates the grids, deletes the tasks in the CheckTiM folder, registers new ones through
 * RegistrarTareaCOM and writes the JSON. Main also handles the command-line modes that the tasks
 * and removal use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace CheckTiM
{
    public class MainForm : Form
    {
        private readonly string AppDir;
        private readonly string IcoPrograma;
        private readonly string IcoConfig;
        /// <summary>
        /// Machine-wide folder. The constructor tries to create it and ignores failure, and
        /// GuardarYProgramar creates it again before writing the JSON.
        /// </summary>
        private readonly string TargetDir = @"C:\ProgramData\CheckTiM";
        /// <summary>
        /// Read by CargarConfiguracion, written by GuardarYProgramar and deleted by
        /// BtnBorrarTodo_Click.
        /// </summary>
        private readonly string ConfigFile = @"C:\ProgramData\CheckTiM\horario_config.json";
        /// <summary>
        /// Full path of the running executable. Every registered task's action launches this path
        /// with --alarma, which Main handles without showing the form.
        /// </summary>
        private readonly string ExePath;

        private ComboBox CmbJornada, CmbModalidad;
        private CheckBox ChkVerano;
        private Label LblFechasVerano, LblVeranoFin;
        private DateTimePicker DtpVeranoIni, DtpVeranoFin;
        private TabControl Tabs;
        private TabPage TabSem1, TabSem2, TabSem3, TabVerano;
        /// <summary>
        /// Year used for the default summer range of 15 June to 15 September. It is set in
        /// InitializeUI and reused when the reset button restores the defaults.
        /// </summary>
        private int AnioDefVerano;

        /// <summary>
        /// Index 0 is Monday. This index is the row number in every grid and the day index d used
        /// when building task day masks.
        /// </summary>
        private readonly string[] DiasSemana = { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };
        private readonly string[] DiasEn = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// Keyed by Sem1, Sem2, Sem3 and Verano, each holding seven rows. CrearCuadriculaHorario
        /// fills it, and every other method assumes all four keys exist.
        /// </summary>
        private Dictionary<string, List<GridRowControls>> ControlesCuadricula = new Dictionary<string, List<GridRowControls>>();
        /// <summary>
        /// Same keys, with five header labels per tab in column order Día, Entrada, Salida, Ent.
        /// Tarde, Sal. Tarde. ActualizarModoJornada renames and hides them by these positions.
        /// </summary>
        private Dictionary<string, List<Label>> CabecerasCuadricula = new Dictionary<string, List<Label>>();

        private readonly Font FontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly Font FontItalic = new Font("Segoe UI", 8f, FontStyle.Italic);
        /// <summary>
        /// Snapshot from ObtenerEstadoActual, retaken after loading, saving or resetting.
        /// MainForm_FormClosing compares the current state against it to detect unsaved edits.
        /// </summary>
        private string EstadoInicial = "";
        /// <summary>
        /// Set only after a successful save. Once true, MainForm_FormClosing skips the
        /// unsaved-changes check.
        /// </summary>
        private bool GuardadoExitoso = false;
        /// <summary>
        /// Set just before a message box is shown. While it is set, MainForm_FormClosing cancels
        /// the next close whose reason is CloseReason.None and clears the flag.
        /// </summary>
        private bool BloquearCierreTemporal = false;
        /// <summary>
        /// Numbers task names CheckTiM_Alarma_1, CheckTiM_Alarma_2 and so on. It is reset to 1 for
        /// each save, so after a save it is one more than the number of tasks created.
        /// </summary>
        private int ContadorAlarmas = 1;

        public MainForm()
        {
            AppDir = AppDomain.CurrentDomain.BaseDirectory;
            ExePath = Process.GetCurrentProcess().MainModule.FileName;
            IcoPrograma = Path.Combine(AppDir, "Icono_Programa.ico");
            IcoConfig = Path.Combine(AppDir, "Icono_Config_Horario.ico");

            if (!Directory.Exists(TargetDir)) { try { Directory.CreateDirectory(TargetDir); } catch { } }
            
            // Order matters. InitializeUI fills the dictionaries that ActualizarModoJornada reads,
            // loading then overwrites the defaults, and the snapshot is taken last so that loaded
            // values do not count as unsaved changes.
            InitializeUI();
            ActualizarModoJornada();
            CargarConfiguracion();
            EstadoInicial = ObtenerEstadoActual();
        }

        private void InitializeUI()
        {
            this.Text = "Configuración de Horarios - CheckTiM";
            this.Size = new Size(640, 675);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            if (File.Exists(IcoConfig)) { try { this.Icon = Icon.ExtractAssociatedIcon(IcoConfig); } catch { } }

            Label lblJornada = new Label { Text = "Tipo de jornada:", Font = FontBold, Location = new Point(20, 17), Size = new Size(110, 20) };
            this.Controls.Add(lblJornada);
            CmbJornada = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 14), Size = new Size(330, 22) };
            CmbJornada.Items.AddRange(new object[] { "Jornada Intensiva (1 Entrada y 1 Salida)", "Jornada Partida (Mañana y Tarde)" });
            CmbJornada.SelectedIndex = 0;
            // Changing the workday type relabels the columns and can force the rotation back to a
            // fixed schedule.
            CmbJornada.SelectedIndexChanged += (s, e) => ActualizarModoJornada();
            this.Controls.Add(CmbJornada);

            Label lblModo = new Label { Text = "Tipo de turno:", Font = FontBold, Location = new Point(20, 47), Size = new Size(110, 20) };
            this.Controls.Add(lblModo);
            CmbModalidad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 44), Size = new Size(330, 22) };
            CmbModalidad.Items.AddRange(new object[] { "Horario Fijo (Todas las semanas igual)", "Rotativo 2 semanas (Semana Actual / Semana 2)", "Rotativo 3 semanas (Semana Actual / Semana 2 / Semana 3)" });
            CmbModalidad.SelectedIndex = 0;
            // Index 0, 1 or 2 gives one, two or three week tabs when ActualizarTabs rebuilds the
            // tab strip.
            CmbModalidad.SelectedIndexChanged += (s, e) => ActualizarTabs();
            this.Controls.Add(CmbModalidad);

            ChkVerano = new CheckBox { Text = "Tengo jornada intensiva en Verano", Location = new Point(20, 78), Size = new Size(240, 22), Font = FontBold };
            ChkVerano.CheckedChanged += (s, e) => ActualizarTabs();
            this.Controls.Add(ChkVerano);

            DateTime now = DateTime.Now;
            // From just after midnight on 15 September onward, the default summer moves to next
            // year; before that, this year's summer is used.
            AnioDefVerano = now > new DateTime(now.Year, 9, 15) ? now.Year + 1 : now.Year;

            LblFechasVerano = new Label { Text = "Del:", Location = new Point(270, 80), Size = new Size(30, 20), Visible = false };
            this.Controls.Add(LblFechasVerano);
            DtpVeranoIni = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(AnioDefVerano, 6, 15), Location = new Point(305, 76), Size = new Size(105, 22), Visible = false };
            this.Controls.Add(DtpVeranoIni);

            LblVeranoFin = new Label { Text = "al:", Location = new Point(420, 80), Size = new Size(20, 20), Visible = false };
            this.Controls.Add(LblVeranoFin);
            DtpVeranoFin = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(AnioDefVerano, 9, 15), Location = new Point(445, 76), Size = new Size(105, 22), Visible = false };
            this.Controls.Add(DtpVeranoFin);

            // Control de Pestañas
            Tabs = new TabControl { Location = new Point(20, 112), Size = new Size(585, 405) };
            Controls.Add(Tabs);

            // All four grids are built up front, even those not shown, so every key exists in both
            // dictionaries. The Verano grid shows only entry and exit.
            TabSem1 = CrearCuadriculaHorario("Sem1", "Horario General", false);
            TabSem2 = CrearCuadriculaHorario("Sem2", "Semana 2", false);
            TabSem3 = CrearCuadriculaHorario("Sem3", "Semana 3", false);
            TabVerano = CrearCuadriculaHorario("Verano", "Jornada de Verano", true);

            // Only the first tab is shown at first. ActualizarTabs adds the others when the
            // rotation or summer options change.
            Tabs.TabPages.Add(TabSem1);

            // Notas importantes
            Label lblNotas = new Label
            {
                Text = "• Aviso previo: Las alarmas sonarán 5 minutos antes de cada fichaje.\n" +
                       "• Jornada partida: Si algún día haces horario continuo, deja en blanco las casillas de la tarde.\n" +
                       "• Turno de noche: Marca el día en que empiezas el turno (ej. si entras el Domingo a las 22:00, marca Domingo).",
                Location = new Point(20, 522), Size = new Size(590, 58)
            };
            Controls.Add(lblNotas);

            // Botones
            Button btnLimpiar = new Button { Text = "Borrar programaciones anteriores", Font = FontBold, BackColor = Color.FromArgb(200, 50, 50), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(20, 592), Size = new Size(235, 34) };
            btnLimpiar.Click += BtnBorrarTodo_Click;
            Controls.Add(btnLimpiar);

            Button btnSalir = new Button { Text = "Salir", Font = FontBold, BackColor = Color.FromArgb(110, 110, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(270, 592), Size = new Size(95, 34) };
            // Clears the flag so this close is not swallowed by MainForm_FormClosing. Unsaved
            // changes still trigger the save prompt there.
            btnSalir.Click += (s, e) => { BloquearCierreTemporal = false; this.Close(); };
            Controls.Add(btnSalir);

            Button btnGuardar = new Button { Text = "Guardar y Programar Alarmas", Font = FontBold, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(375, 592), Size = new Size(230, 34) };
            // Closes only after a successful save, which also sets GuardadoExitoso so the close
            // skips the prompt. On failure, DialogResult is reset so the form stays open behind
            // the validation message already shown.
            btnGuardar.Click += (s, e) => { if (GuardarYProgramar()) { BloquearCierreTemporal = false; this.Close(); } else { this.DialogResult = DialogResult.None; } };
            Controls.Add(btnGuardar);

            FormClosing += MainForm_FormClosing;
        }

        // Helper que devuelve el nombre de pestaña según si es Horario Fijo (sin rotativo) o rotativo
        private string ObtenerNombrePestana(string clave)
        {
            // Returns the caption used in messages. Sem1 reads Semana Actual under either rotation
            // and Horario General under a fixed schedule, and unknown keys come back unchanged.
            switch (clave)
            {
                case "Sem1": return CmbModalidad.SelectedIndex >= 1 ? "Semana Actual" : "Horario General";
                case "Sem2": return "Semana 2";
                case "Sem3": return "Semana 3";
                case "Verano": return "Jornada de Verano";
            }
            return clave;
        }

        private TabPage ObtenerTabPage(string clave)
        {
            // Unknown keys fall back to TabSem1, so the caller never selects a null tab.
            switch (clave)
            {
                case "Sem2": return TabSem2;
                case "Sem3": return TabSem3;
                case "Verano": return TabVerano;
            }
            return TabSem1;
        }

        // Mensaje modal sobre la ventana, sin que el cierre del mensaje cierre el formulario
        private void MostrarAviso(string texto, string titulo, MessageBoxIcon icono)
        {
            // The flag is set before the modal box so that a close with CloseReason.None after it
            // is cancelled. DialogResult is then cleared so the form stays open.
            BloquearCierreTemporal = true;
            MessageBox.Show(this, texto, titulo, MessageBoxButtons.OK, icono);
            this.DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Builds one tab with a header row, seven day rows and a copy button, and stores the row
        /// and header controls under claveTab. When soloIntensiva is set, the afternoon headers and
        /// boxes are hidden, leaving entry and exit only.
        /// </summary>
        private TabPage CrearCuadriculaHorario(string claveTab, string tituloTab, bool soloIntensiva)
        {
            TabPage tab = new TabPage { Text = tituloTab, BackColor = Color.White };

            string[] cabeceras = { "Día", "Entrada", "Salida", "Ent. Tarde", "Sal. Tarde" };
            // Column x positions shared by the headers and the boxes. Box j sits under header j +
            // 1.
            int[] cabX = { 15, 130, 225, 320, 415 };
            List<Label> cabs = new List<Label>();

            for (int i = 0; i < cabeceras.Length; i++)
            {
                Label lb = new Label { Text = cabeceras[i], Font = FontBold, Location = new Point(cabX[i], 15), Size = new Size(90, 20), Visible = !soloIntensiva || i < 3 };
                tab.Controls.Add(lb);
                cabs.Add(lb);
            }
            CabecerasCuadricula[claveTab] = cabs;

            Button btnCopy = new Button { Text = "Copiar horario a otros días...", Location = new Point(15, 330), Size = new Size(220, 28) };
            btnCopy.Click += (s, e) => AbrirDialogoCopiar(claveTab);
            tab.Controls.Add(btnCopy);

            List<GridRowControls> filas = new List<GridRowControls>();

            for (int i = 0; i < 7; i++)
            {
                // Rows are 38 pixels apart starting at 48, so Sunday (i = 6) sits at y = 276,
                // above the copy button at 330.
                int y = 48 + (i * 38);
                CheckBox chk = new CheckBox { Text = DiasSemana[i], Checked = false, Location = new Point(15, y), Size = new Size(105, 22) };
                tab.Controls.Add(chk);

                MaskedTextBox[] cajas = new MaskedTextBox[4];
                for (int j = 0; j < 4; j++)
                {
                    // Boxes start disabled until the day is checked. The mask only restricts input
                    // to digits, so a value such as 25:70 still fits the mask and is rejected
                    // later by the HH:MM regex.
                    MaskedTextBox m = new MaskedTextBox { Mask = "00:00", PromptChar = ' ', TextAlign = HorizontalAlignment.Center, Location = new Point(cabX[j + 1], y - 2), Size = new Size(70, 22), Enabled = false, Visible = !soloIntensiva || j < 2 };
                    tab.Controls.Add(m);
                    cajas[j] = m;
                }

                // Placed over the afternoon columns, which are hidden whenever the notice can
                // appear because the notice only shows in single-shift mode.
                Label lblNoche = new Label { Text = "(Salida día siguiente)", ForeColor = Color.FromArgb(0, 102, 204), Font = FontItalic, Location = new Point(310, y + 1), Size = new Size(145, 20), Visible = false };
                tab.Controls.Add(lblNoche);

                // Aviso dinámico de Turno de Noche de la fila
                Action actualizarAvisoNoche = () => {
                    bool esPartida = CmbJornada.SelectedIndex == 1;
                    string e = cajas[0].Text.Trim();
                    string s = cajas[1].Text.Trim();
                    Regex reHora = new Regex(@"^([01]\d|2[0-3]):[0-5]\d$");
                    if (!esPartida && chk.Checked && reHora.IsMatch(e) && reHora.IsMatch(s))
                    {
                        DateTime horaEnt = DateTime.ParseExact(e, "HH:mm", null);
                        DateTime horaSal = DateTime.ParseExact(s, "HH:mm", null);
                        lblNoche.Visible = horaSal < horaEnt;
                    }
                    else lblNoche.Visible = false;
                };

                cajas[0].TextChanged += (s, e) => actualizarAvisoNoche();
                cajas[1].TextChanged += (s, e) => actualizarAvisoNoche();
                chk.CheckedChanged += (s, e) => {
                    // Unchecking disables all four boxes and also clears them. Code that sets both
                    // the flag and the texts therefore sets the flag first.
                    foreach (var txt in cajas) { txt.Enabled = chk.Checked; if (!chk.Checked) txt.Text = ""; }
                    actualizarAvisoNoche();
                };

                // ActualizarNoche keeps this row's closure, so ActualizarModoJornada,
                // CargarConfiguracion and the reset can refresh the notice after changing values
                // directly.
                filas.Add(new GridRowControls { DiaEs = DiasSemana[i], DiaEn = DiasEn[i], Chk = chk, Txt = cajas, LblNoche = lblNoche, ActualizarNoche = actualizarAvisoNoche });
            }

            ControlesCuadricula[claveTab] = filas;
            return tab;
        }

        /// <summary>
        /// Copies the check state and all four time strings of one day to the chosen days in the
        /// same tab, through a modal dialog that is disposed when it returns.
        /// </summary>
        private void AbrirDialogoCopiar(string claveTab)
        {
            var filas = ControlesCuadricula[claveTab];
            using (Form dlg = new Form())
            {
                dlg.Text = "Copiar horario a otros días";
                dlg.Size = new Size(340, 390);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                if (this.Icon != null) dlg.Icon = this.Icon;

                Label lblOrigen = new Label { Text = "1. Selecciona el día de origen (a copiar):", Font = FontBold, Location = new Point(20, 15), Size = new Size(290, 20) };
                dlg.Controls.Add(lblOrigen);
                ComboBox cmbOrig = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 40), Size = new Size(280, 24) };
                cmbOrig.Items.AddRange(DiasSemana);
                dlg.Controls.Add(cmbOrig);

                int selOrig = 0;
                // The source defaults to the first checked day, or to Monday when no day is
                // checked.
                for (int i = 0; i < 7; i++) { if (filas[i].Chk.Checked) { selOrig = i; break; } }
                cmbOrig.SelectedIndex = selOrig;

                Label lblDestino = new Label { Text = "2. Marca los días de destino:", Font = FontBold, Location = new Point(20, 80), Size = new Size(290, 20) };
                dlg.Controls.Add(lblDestino);

                CheckBox chkTodos = new CheckBox { Text = "Seleccionar todos los días", Font = FontBold, ForeColor = Color.FromArgb(0, 102, 204), Location = new Point(20, 105), Size = new Size(250, 22) };
                dlg.Controls.Add(chkTodos);

                CheckBox[] chksDest = new CheckBox[7];
                for (int i = 0; i < 7; i++)
                {
                    CheckBox ch = new CheckBox { Text = DiasSemana[i], Location = new Point(35, 132 + (i * 24)), Size = new Size(200, 22) };
                    dlg.Controls.Add(ch);
                    chksDest[i] = ch;
                }

                // Only enabled boxes follow the select-all box, so the disabled source day stays
                // unchecked.
                chkTodos.CheckedChanged += (s, e) => { foreach (var ch in chksDest) { if (ch.Enabled) ch.Checked = chkTodos.Checked; } };

                Action actualizarEstadoDestino = () => {
                    int sel = cmbOrig.SelectedIndex;
                    for (int i = 0; i < 7; i++) {
                        // The source day cannot be its own target: its box is cleared and disabled
                        // each time the source changes.
                        if (i == sel) { chksDest[i].Checked = false; chksDest[i].Enabled = false; }
                        else { chksDest[i].Enabled = true; }
                    }
                };
                cmbOrig.SelectedIndexChanged += (s, e) => actualizarEstadoDestino();
                actualizarEstadoDestino();

                Button btnAplicar = new Button { Text = "Aplicar copia", Font = FontBold, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(70, 310), Size = new Size(110, 30) };
                btnAplicar.Click += (s, e) => {
                    int sel = cmbOrig.SelectedIndex;
                    for (int i = 0; i < 7; i++)
                    {
                        if (chksDest[i].Checked && i != sel)
                        {
                            // The checkbox is copied before the text because unchecking clears the
                            // boxes. Copying an unchecked source therefore leaves the target
                            // unchecked with empty boxes.
                            filas[i].Chk.Checked = filas[sel].Chk.Checked;
                            for (int j = 0; j < 4; j++) filas[i].Txt[j].Text = filas[sel].Txt[j].Text;
                        }
                    }
                    dlg.Close();
                };
                dlg.Controls.Add(btnAplicar);

                Button btnCancelar = new Button { Text = "Cancelar", Location = new Point(190, 310), Size = new Size(110, 30) };
                btnCancelar.Click += (s, e) => dlg.Close();
                dlg.Controls.Add(btnCancelar);

                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Applies the workday type to the three week grids, not Verano. Split mode forces a fixed
        /// schedule, locks the rotation combo, renames the first two columns to morning and shows
        /// the afternoon columns. Single mode hides those columns and clears their text so hidden
        /// values are not saved.
        /// </summary>
        private void ActualizarModoJornada()
        {
            bool esPartida = CmbJornada.SelectedIndex == 1;
            if (esPartida)
            {
                // Setting index 0 raises the rotation combo's change event when the index differs,
                // which rebuilds the tabs without Semana 2 and 3.
                CmbModalidad.SelectedIndex = 0;
                CmbModalidad.Enabled = false;
            }
            else { CmbModalidad.Enabled = true; }

            string[] claves = { "Sem1", "Sem2", "Sem3" };
            foreach (string clave in claves)
            {
                var cabs = CabecerasCuadricula[clave];
                if (esPartida) { cabs[1].Text = "Ent. Mañana"; cabs[2].Text = "Sal. Mañana"; }
                else { cabs[1].Text = "Entrada"; cabs[2].Text = "Salida"; }
                cabs[3].Visible = esPartida;
                cabs[4].Visible = esPartida;

                for (int i = 0; i < 7; i++)
                {
                    GridRowControls c = ControlesCuadricula[clave][i];
                    c.Txt[2].Visible = esPartida;
                    c.Txt[3].Visible = esPartida;
                    if (!esPartida) { c.Txt[2].Text = ""; c.Txt[3].Text = ""; }
                    // Refreshes the night notice, which only applies in single mode.
                    c.ActualizarNoche();
                }
            }
        }

        /// <summary>
        /// Rebuilds the tab strip from scratch in a fixed order: Sem1, then Sem2 for index 1 or 2,
        /// Sem3 for index 2, then Verano when summer is checked. Grids that are removed keep their
        /// values.
        /// </summary>
        private void ActualizarTabs()
        {
            int idxModo = CmbModalidad.SelectedIndex;
            TabSem1.Text = (idxModo >= 1) ? "Semana Actual" : "Horario General";

            Tabs.TabPages.Clear();
            Tabs.TabPages.Add(TabSem1);
            if (idxModo >= 1) Tabs.TabPages.Add(TabSem2);
            if (idxModo == 2) Tabs.TabPages.Add(TabSem3);
            if (ChkVerano.Checked) Tabs.TabPages.Add(TabVerano);

            // The summer date pickers and their labels are shown only when the summer option is
            // checked.
            LblFechasVerano.Visible = ChkVerano.Checked;
            DtpVeranoIni.Visible = ChkVerano.Checked;
            LblVeranoFin.Visible = ChkVerano.Checked;
            DtpVeranoFin.Visible = ChkVerano.Checked;
        }

        /// <summary>
        /// Writes every option, both summer dates and all 28 rows of the four grids into one string
        /// that is used only for equality, hidden grids included. A mask-only ':' counts as empty,
        /// so an untouched box and a cleared one compare equal.
        /// </summary>
        private string ObtenerEstadoActual()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("J:{0}|M:{1}|V:{2}|", CmbJornada.SelectedIndex, CmbModalidad.SelectedIndex, ChkVerano.Checked);
            sb.AppendFormat("VI:{0}|VF:{1}|", DtpVeranoIni.Value.ToString("dd/MM/yyyy"), DtpVeranoFin.Value.ToString("dd/MM/yyyy"));

            string[] claves = { "Sem1", "Sem2", "Sem3", "Verano" };
            foreach (string clave in claves)
            {
                for (int i = 0; i < 7; i++)
                {
                    GridRowControls c = ControlesCuadricula[clave][i];
                    sb.AppendFormat("{0}-{1}-{2}:", clave, i, c.Chk.Checked);
                    for (int j = 0; j < 4; j++) {
                        string val = c.Txt[j].Text.Trim(); if (val == ":") val = "";
                        sb.Append(val + ",");
                    }
                    sb.Append(";");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Restores the form from the JSON file. A missing file leaves the defaults. Any read,
        /// parse or out-of-range index error stops loading at that point and keeps whatever was
        /// already applied.
        /// </summary>
        private void CargarConfiguracion()
        {
            if (!File.Exists(ConfigFile)) return;
            try
            {
                string jsonText = File.ReadAllText(ConfigFile, Encoding.UTF8);
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonText)))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ConfigData), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    ConfigData cfg = (ConfigData)ser.ReadObject(ms);
                    if (cfg == null) return;

                    // Setting the workday first triggers ActualizarModoJornada. The saved rotation
                    // is applied only in single mode, because split mode forces a fixed schedule.
                    CmbJornada.SelectedIndex = cfg.JornadaIdx;
                    if (CmbJornada.SelectedIndex == 0) CmbModalidad.SelectedIndex = cfg.ModalidadIdx;
                    ChkVerano.Checked = cfg.Verano;

                    DateTime dtIni;
                    // Dates must be exactly dd/MM/yyyy, the format written on save. Anything else
                    // keeps the picker's current value.
                    if (!string.IsNullOrEmpty(cfg.VeranoIni) && DateTime.TryParseExact(cfg.VeranoIni, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dtIni)) DtpVeranoIni.Value = dtIni;
                    DateTime dtFin;
                    if (!string.IsNullOrEmpty(cfg.VeranoFin) && DateTime.TryParseExact(cfg.VeranoFin, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dtFin)) DtpVeranoFin.Value = dtFin;

                    if (cfg.Horarios != null)
                    {
                        string[] claves = { "Sem1", "Sem2", "Sem3", "Verano" };
                        foreach (string clave in claves)
                        {
                            if (cfg.Horarios.ContainsKey(clave) && cfg.Horarios[clave] != null)
                            {
                                // At most seven entries are read. A shorter list leaves the
                                // remaining rows untouched, and missing hour entries load as
                                // empty.
                                int len = Math.Min(7, cfg.Horarios[clave].Count);
                                for (int i = 0; i < len; i++)
                                {
                                    DaySchedule ds = cfg.Horarios[clave][i];
                                    // Checked is set before the texts because unchecking would
                                    // wipe them.
                                    ControlesCuadricula[clave][i].Chk.Checked = ds.Activo;
                                    for (int j = 0; j < 4; j++) {
                                        string val = (ds.Horas != null && j < ds.Horas.Count) ? ds.Horas[j] : "";
                                        ControlesCuadricula[clave][i].Txt[j].Text = (!string.IsNullOrEmpty(val) && val != ":") ? val : "";
                                    }
                                    ControlesCuadricula[clave][i].ActualizarNoche();
                                }
                            }
                        }
                    }
                }
            } catch { }
        }

        // Servicio del Programador de tareas: en Windows la clase COM; fuera de Windows, donde no existe, su sustituto de stubs/TaskScheduler
        private static dynamic CrearProgramador()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new TaskSchedulerStub.ScheduleService();
            // The scheduler is created from its ProgID and used through dynamic late binding, so
            // no interop assembly is referenced.
            Type tType = Type.GetTypeFromProgID("Schedule.Service");
            return Activator.CreateInstance(tType);
        }

        /// <summary>
        /// Deletes every task in the \CheckTiM scheduler folder but leaves the folder itself. Any
        /// error, such as the folder not existing, is swallowed so callers carry on.
        /// </summary>
        public static void LimpiarTareasCheckTiM()
        {
            try
            {
                dynamic scheduler = CrearProgramador();
                scheduler.Connect();
                dynamic folder = scheduler.GetFolder("\\CheckTiM");
                // Flag 1 includes hidden tasks. Names are collected first so the collection is not
                // changed while it is being enumerated.
                dynamic tasks = folder.GetTasks(1);
                List<string> toDelete = new List<string>();
                foreach (dynamic t in tasks) { toDelete.Add((string)t.Name); }
                foreach (string name in toDelete) { folder.DeleteTask(name, 0); }
            }
            catch { }
        }

        /// <summary>
        /// Registers one weekly task that runs ExePath --alarma on the days in diasMask every
        /// intervaloSemanas weeks, starting at fechaInicio. When usarFin is set, the task ends at
        /// 23:59:59 on fechaFin's date. Exceptions propagate to GuardarYProgramar.
        /// </summary>
        private void RegistrarTareaCOM(string nombre, int diasMask, int intervaloSemanas, DateTime fechaInicio, DateTime fechaFin, bool usarFin)
        {
            dynamic scheduler = CrearProgramador();
            scheduler.Connect();

            dynamic rootFolder = scheduler.GetFolder("\\");
            // SDDL that grants full access to built-in administrators, SYSTEM and authenticated
            // users. It is applied to an existing folder or used when creating a new one.
            string sddl = "D:(A;;FA;;;BA)(A;;FA;;;SY)(A;;FA;;;AU)";
            dynamic folder;
            try
            {
                folder = scheduler.GetFolder("\\CheckTiM");
                try { folder.SetSecurityDescriptor(sddl, 0); } catch { }
            }
            catch
            {
                // If the folder can neither be opened nor created, the task is registered in the
                // root folder, which LimpiarTareasCheckTiM does not scan.
                try { folder = rootFolder.CreateFolder("CheckTiM", sddl); } catch { folder = rootFolder; }
            }

            dynamic taskDefinition = scheduler.NewTask(0);
            taskDefinition.Principal.UserId = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            // Logon type 3 uses the current user's interactive token, so the task runs only while
            // that user is logged on. Run level 0 is least privilege.
            taskDefinition.Principal.LogonType = 3;
            taskDefinition.Principal.RunLevel = 0;
            taskDefinition.Settings.Enabled = true;
            taskDefinition.Settings.AllowDemandStart = true;
            taskDefinition.Settings.StartWhenAvailable = true;
            taskDefinition.Settings.DisallowStartIfOnBatteries = false;
            taskDefinition.Settings.StopIfGoingOnBatteries = false;

            // Trigger type 3 is weekly. DaysOfWeek uses Sunday = 1, Monday = 2 and so on up to
            // Saturday = 64, which matches bitDias.
            dynamic trigger = taskDefinition.Triggers.Create(3);
            trigger.DaysOfWeek = diasMask;
            trigger.WeeksInterval = intervaloSemanas;
            trigger.StartBoundary = fechaInicio.ToString("yyyy-MM-dd'T'HH:mm:ss");
            if (usarFin) trigger.EndBoundary = fechaFin.ToString("yyyy-MM-dd'T'23:59:59");

            dynamic action = taskDefinition.Actions.Create(0);
            action.Path = ExePath;
            action.Arguments = "--alarma";

            // Flag 6 creates the task or updates one with the same name. Logon type 3 matches the
            // principal set above.
            folder.RegisterTaskDefinition(nombre, taskDefinition, 6, null, null, 3);
        }

        /// <summary>
        /// After confirmation, deletes all tasks and the JSON file, resets every control to its
        /// defaults and retakes the snapshot so that closing does not ask to save the cleared form.
        /// </summary>
        private void BtnBorrarTodo_Click(object sender, EventArgs e)
        {
            // Set before the confirmation box so that a close with CloseReason.None after it is
            // cancelled.
            BloquearCierreTemporal = true;
            DialogResult r = MessageBox.Show(this, "¿Estás seguro de que quieres borrar toda la configuración de horarios y eliminar todas las alarmas programadas en Windows?", "Confirmar borrado completo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            this.DialogResult = DialogResult.None;
            
            if (r == DialogResult.Yes)
            {
                try
                {
                    LimpiarTareasCheckTiM();
                    if (File.Exists(ConfigFile)) { try { File.Delete(ConfigFile); } catch { } }

                    CmbJornada.SelectedIndex = 0;
                    CmbModalidad.SelectedIndex = 0;
                    ChkVerano.Checked = false;
                    DtpVeranoIni.Value = new DateTime(AnioDefVerano, 6, 15);
                    DtpVeranoFin.Value = new DateTime(AnioDefVerano, 9, 15);

                    string[] claves = { "Sem1", "Sem2", "Sem3", "Verano" };
                    foreach (string clave in claves)
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            ControlesCuadricula[clave][i].Chk.Checked = false;
                            for (int j = 0; j < 4; j++) ControlesCuadricula[clave][i].Txt[j].Text = "";
                            ControlesCuadricula[clave][i].ActualizarNoche();
                        }
                    }
                    EstadoInicial = ObtenerEstadoActual();
                    MostrarAviso("Se han eliminado todas las alarmas programadas y se ha restablecido la configuración.", "CheckTiM", MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MostrarAviso("Ocurrió un problema al limpiar las tareas: " + ex.Message, "Error", MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Validates the form, then replaces the scheduled tasks and writes the JSON, returning
        /// true only when all of this succeeds. Each failed check selects the offending tab, shows
        /// a message and returns false before anything is deleted.
        /// </summary>
        private bool GuardarYProgramar()
        {
            bool esPartida = CmbJornada.SelectedIndex == 1;
            int idxModo = CmbModalidad.SelectedIndex;
            // Rotation index 0, 1 or 2 gives 1, 2 or 3 weeks, which is also the WeeksInterval of
            // each week's tasks.
            int numSemanas = idxModo + 1;

            List<string> claveTabs = new List<string> { "Sem1" };
            if (idxModo >= 1) claveTabs.Add("Sem2");
            if (idxModo == 2) claveTabs.Add("Sem3");

            // --- Comprobaciones previas (Tabs vacías) ---
            if (idxModo == 0)
            {
                // In fixed mode, at least one day in Sem1 must be checked.
                bool hayAlguno = false;
                foreach (var c in ControlesCuadricula["Sem1"]) { if (c.Chk.Checked) { hayAlguno = true; break; } }
                if (!hayAlguno)
                {
                    Tabs.SelectedTab = TabSem1;
                    MostrarAviso("No has marcado ningún día con horario.\n\nSelecciona al menos un día e introduce sus horas antes de guardar, o usa el botón 'Borrar programaciones anteriores' si lo que quieres es eliminar tus alarmas.", "Sin horarios seleccionados", MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // Under rotation, every week tab in use needs at least one checked day.
                foreach (var clave in claveTabs)
                {
                    bool hayAlgunoEnSemana = false;
                    foreach (var c in ControlesCuadricula[clave]) { if (c.Chk.Checked) { hayAlgunoEnSemana = true; break; } }
                    if (!hayAlgunoEnSemana)
                    {
                        Tabs.SelectedTab = ObtenerTabPage(clave);
                        string nombreTab = ObtenerNombrePestana(clave);
                        MostrarAviso(
                            string.Format("Has seleccionado un turno rotativo de {0} semanas, pero no has marcado ningún día en la pestaña '{1}'.\n\nMarca al menos un día con su horario en cada semana del turno rotativo o cambia 'Tipo de turno' a 'Horario Fijo'.", numSemanas, nombreTab),
                            "Turno rotativo incompleto", MessageBoxIcon.Warning);
                        return false;
                    }
                }
            }

            if (ChkVerano.Checked)
            {
                bool hayVeranoAlguno = false;
                foreach (var c in ControlesCuadricula["Verano"]) { if (c.Chk.Checked) { hayVeranoAlguno = true; break; } }
                if (!hayVeranoAlguno)
                {
                    Tabs.SelectedTab = TabVerano;
                    MostrarAviso("Has marcado 'Tengo jornada intensiva en Verano', pero no has activado ningún día en la pestaña 'Jornada de Verano'.\n\nMarca al menos un día con su horario o desmarca la casilla de verano.", "Horario de verano vacío", MessageBoxIcon.Warning);
                    return false;
                }
            }

            // --- Validación estricta de formato HH:MM en los tiempos ---
            Regex reHora = new Regex(@"^([01]\d|2[0-3]):[0-5]\d$");
            List<string> todasLasClaves = new List<string>(claveTabs);
            if (ChkVerano.Checked) todasLasClaves.Add("Verano");

            foreach (var clave in todasLasClaves)
            {
                bool esVerano = (clave == "Verano");
                string nombreTab = ObtenerNombrePestana(clave);
                foreach (var c in ControlesCuadricula[clave])
                {
                    if (!c.Chk.Checked) continue;
                    for (int i = 0; i < 4; i++)
                    {
                        // Trimming an empty masked box leaves ':', which is treated as empty.
                        string val = c.Txt[i].Text.Trim(); if (val == ":") val = "";

                        // Columnas de entrada y salida simple
                        if (i < 2 && !reHora.IsMatch(val))
                        {
                            Tabs.SelectedTab = ObtenerTabPage(clave);
                            MostrarAviso(string.Format("Revisa la hora '{0}' en {1} ({2}). Usa formato HH:MM (ej: 08:00).", val, c.DiaEs, nombreTab), "Error de formato", MessageBoxIcon.Warning);
                            return false;
                        }
                        // Columnas del turno tarde
                        if (i >= 2 && esPartida && !esVerano && val != "" && !reHora.IsMatch(val))
                        {
                            Tabs.SelectedTab = ObtenerTabPage(clave);
                            MostrarAviso(string.Format("Revisa la hora de tarde '{0}' en {1} ({2}). Usa formato HH:MM o déjalo vacío.", val, c.DiaEs, nombreTab), "Error de formato", MessageBoxIcon.Warning);
                            return false;
                        }
                    }
                }
            }

            DateTime vIni = DtpVeranoIni.Value.Date;
            DateTime vFin = DtpVeranoFin.Value.Date;
            // The summer end must be at least one day after the start. Dates are compared without
            // their time part.
            if (ChkVerano.Checked && vFin <= vIni) 
            {
                MostrarAviso("La fecha de fin de verano debe ser posterior a la fecha de inicio.", "Fechas incorrectas", MessageBoxIcon.Warning);
                return false;
            }

            try
            {
                // Existing tasks are deleted before any new one is registered. If a later step
                // throws, the old tasks stay removed and the JSON is not rewritten.
                LimpiarTareasCheckTiM();
                // Task Scheduler day bits indexed from Monday: Monday is 2, Tuesday 4, and so on
                // up to Saturday 64, with Sunday 1.
                int[] bitDias = { 2, 4, 8, 16, 32, 64, 1 };
                ContadorAlarmas = 1;

                DateTime hoy = DateTime.Now.Date;
                // Converts DayOfWeek (Sunday = 0) to a Monday-based index. For example, Sunday
                // gives 6, so currentMonday is this week's Monday even on a Sunday.
                int hoyWeekday = ((int)hoy.DayOfWeek + 6) % 7;
                DateTime currentMonday = hoy.AddDays(-hoyWeekday);

                // Builds the tasks for one tab. Each (weekShift, time) pair becomes one task whose
                // mask ORs together all days sharing that pair. Example: an 08:00 entry Monday to
                // Friday gives one task with mask 2|4|8|16|32 = 62, starting at 07:55 on
                // baseLunes.
                Action<string, int, DateTime, DateTime, bool> registrarClave = (clave, intervalo, baseLunes, limiteFin, tieneFin) => {
                    bool esVerano = (clave == "Verano");
                    // Four boxes in split mode outside summer; otherwise only entry and exit.
                    int maxCel = (esPartida && !esVerano) ? 4 : 2;
                    Dictionary<string, int> mapaBits = new Dictionary<string, int>();

                    for (int d = 0; d < 7; d++)
                    {
                        GridRowControls c = ControlesCuadricula[clave][d];
                        if (!c.Chk.Checked) continue;
                        // Days without an entry time are skipped, since the entry parsed here is
                        // the reference for detecting overnight times.
                        string stEnt = c.Txt[0].Text.Trim(); if (stEnt == "" || stEnt == ":") continue;
                        
                        DateTime horaEnt = DateTime.ParseExact(stEnt, "HH:mm", null);

                        for (int idx = 0; idx < maxCel; idx++)
                        {
                            string valStr = c.Txt[idx].Text.Trim(); if (valStr == "" || valStr == ":") continue;
                            DateTime horaObj = DateTime.ParseExact(valStr, "HH:mm", null);

                            int targetDow = d;
                            int weekShift = 0;
                            // A time earlier than the entry belongs to the next day. For Sunday
                            // 22:00 to 06:00, the exit alarm moves to Monday, and under rotation
                            // that Monday lies in the next week of the cycle, so weekShift becomes
                            // 1.
                            if (idx > 0 && horaObj < horaEnt)
                            {
                                targetDow = (d + 1) % 7;
                                if (d == 6 && intervalo > 1) weekShift = 1;
                            }
                            // La alarma de un fichaje entre las 00:00 y las 00:04 suena el día anterior
                            if (horaObj.AddMinutes(-5).Date < horaObj.Date)
                            {
                                // For example, 00:03 gives an alarm at 23:58 on the day before, so
                                // Monday (0) becomes Sunday (6). Under rotation, that Sunday lies
                                // in the previous week of the cycle, so weekShift goes down by
                                // one.
                                targetDow = (targetDow + 6) % 7;
                                if (targetDow == 6 && intervalo > 1) weekShift--;
                            }

                            // The key combines the week shift and the time string, so days with
                            // the same time in the same cycle week share one task.
                            string k = weekShift + "|" + valStr;
                            if (!mapaBits.ContainsKey(k)) mapaBits[k] = 0;
                            mapaBits[k] |= bitDias[targetDow];
                        }
                    }

                    foreach (var entry in mapaBits)
                    {
                        string[] parts = entry.Key.Split('|');
                        int wShift = int.Parse(parts[0]);
                        string baseHoraStr = parts[1];
                        int bitsAcum = entry.Value;

                        // The stored time minus five minutes. 00:03 wraps to 23:58, and only the
                        // hour and minute are used.
                        DateTime horaAlarma = DateTime.ParseExact(baseHoraStr, "HH:mm", null).AddMinutes(-5);
                        // The start is the week start, plus seven days per week of shift, plus the
                        // alarm time. For example, a Monday base with shift 1 and alarm 07:55
                        // gives the following Monday at 07:55.
                        DateTime fechaIni = baseLunes.AddDays(7 * wShift).AddHours(horaAlarma.Hour).AddMinutes(horaAlarma.Minute);

                        RegistrarTareaCOM("CheckTiM_Alarma_" + ContadorAlarmas, bitsAcum, intervalo, fechaIni, limiteFin, tieneFin);
                        ContadorAlarmas++;
                    }
                };

                // Rotation week w uses tab claves[w] and starts w weeks after the base date. With
                // WeeksInterval equal to numSemanas, each tab fires once per cycle in turn.
                string[] claves = { "Sem1", "Sem2", "Sem3" };

                // Without summer, each week's tasks run open-ended starting from this week.
                if (!ChkVerano.Checked)
                {
                    for (int w = 0; w < numSemanas; w++)
                    {
                        DateTime monWeek = currentMonday.AddDays(7 * w);
                        registrarClave(claves[w], numSemanas, monWeek, DateTime.MaxValue, false);
                    }
                }
                else
                {
                    // Before summer, the regular weeks run from this week until the day before
                    // summer starts.
                    if (hoy < vIni)
                    {
                        for (int w = 0; w < numSemanas; w++)
                        {
                            DateTime monWeek = currentMonday.AddDays(7 * w);
                            registrarClave(claves[w], numSemanas, monWeek, vIni.AddDays(-1), true);
                        }
                    }
                    // Summer tasks repeat every week from the summer start date, or from this
                    // Monday if summer has already begun, until the summer end. They are skipped
                    // once summer is over.
                    DateTime initVerano = hoy > vIni ? currentMonday : vIni;
                    if (hoy <= vFin) registrarClave("Verano", 1, initVerano, vFin, true);

                    // The regular weeks then resume open-ended, with rotation weeks counted from
                    // the day after summer ends, or from this Monday if summer is already over.
                    DateTime nextMonReg = hoy > vFin ? currentMonday : vFin.AddDays(1);
                    for (int w = 0; w < numSemanas; w++)
                    {
                        DateTime monFinal = nextMonReg.AddDays(7 * w);
                        registrarClave(claves[w], numSemanas, monFinal, DateTime.MaxValue, false);
                    }
                }

                // Guardar la configuración en JSON
                ConfigData data = new ConfigData
                {
                    JornadaIdx = CmbJornada.SelectedIndex,
                    ModalidadIdx = idxModo,
                    Verano = ChkVerano.Checked,
                    VeranoIni = DtpVeranoIni.Value.ToString("dd/MM/yyyy"),
                    VeranoFin = DtpVeranoFin.Value.ToString("dd/MM/yyyy")
                };

                // All four grids are saved, including ones not in use, so their values come back
                // when the options are changed later.
                string[] todos = { "Sem1", "Sem2", "Sem3", "Verano" };
                foreach (var clave in todos)
                {
                    List<DaySchedule> schedList = new List<DaySchedule>();
                    for (int i = 0; i < 7; i++)
                    {
                        DaySchedule ds = new DaySchedule { Activo = ControlesCuadricula[clave][i].Chk.Checked, Horas = new List<string>() };
                        foreach (var m in ControlesCuadricula[clave][i].Txt)
                        {
                            string hVal = m.Text.Trim(); if (hVal == ":") hVal = "";
                            ds.Horas.Add(hVal);
                        }
                        schedList.Add(ds);
                    }
                    data.Horarios[clave] = schedList;
                }

                if (!Directory.Exists(TargetDir)) Directory.CreateDirectory(TargetDir);
                
                using (MemoryStream ms = new MemoryStream())
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ConfigData), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    ser.WriteObject(ms, data);
                    // The serializer writes UTF-8 bytes, which are decoded to text and saved as
                    // UTF-8.
                    File.WriteAllText(ConfigFile, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
                }

                // The new snapshot and the flag make the close that follows a successful save skip
                // the unsaved-changes prompt.
                EstadoInicial = ObtenerEstadoActual();
                GuardadoExitoso = true;
                // The counter minus one is the number of tasks registered in this save.
                MostrarAviso(string.Format("¡Alarmas programadas con éxito! ({0} alarmas creadas).\n\nPuedes modificar tu horario cuando quieras desde el acceso directo 'Configurar Horario CheckTiM' en tu Escritorio.", ContadorAlarmas - 1), "CheckTiM", MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Reached by any failure in the block above, including task registration and
                // writing the file.
                MostrarAviso("No se pudieron actualizar las tareas programadas: " + ex.Message, "Error de permisos", MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Cancels the first close with CloseReason.None that follows a message box. Otherwise,
        /// unless a save already succeeded, it compares the current state with the snapshot and
        /// offers to save. Yes saves and stays open if the save fails, Cancel stays open, and No
        /// closes without saving.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (BloquearCierreTemporal && e.CloseReason == CloseReason.None)
            {
                BloquearCierreTemporal = false;
                e.Cancel = true;
                return;
            }

            if (!GuardadoExitoso)
            {
                string estadoActual = ObtenerEstadoActual();
                if (estadoActual != EstadoInicial)
                {
                    DialogResult res = MessageBox.Show(this, "Has realizado cambios en la configuración de horarios.\n¿Deseas guardarlos antes de salir?", "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes) { if (!GuardarYProgramar()) { e.Cancel = true; } }
                    else if (res == DialogResult.Cancel) { e.Cancel = true; }
                }
            }
        }

        // --- El .exe de configuración se puede lanzar directamente con parámetros ---
        [STAThread]
        static void Main(string[] args)
        {
            // With an argument, the program runs without the form. --alarma (or /alarma, in any
            // case) opens a fixed web address through the shell and exits; this is what each
            // scheduled task runs. --desinstalar removes all tasks and then the CheckTiM folder,
            // ignoring errors. Any other argument, or none, opens the form.
            if (args != null && args.Length > 0)
            {
                string a = args[0].ToLowerInvariant();
                if (a == "--alarma" || a == "/alarma")
                {
                    try { Process.Start(new ProcessStartInfo("https://timeclock-portal.example") { UseShellExecute = true }); } catch { }
                    return;
                }
                if (a == "--desinstalar" || a == "/desinstalar")
                {
                    LimpiarTareasCheckTiM();
                    try {
                        dynamic scheduler = CrearProgramador();
                        scheduler.Connect();
                        // The folder is deleted only after its tasks have been removed by the call
                        // above.
                        scheduler.GetFolder("\\").DeleteFolder("CheckTiM", 0);
                    } catch { }
                    return;
                }
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
