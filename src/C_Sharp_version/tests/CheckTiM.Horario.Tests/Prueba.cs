/*
 * Shared helpers and state for the window tests. Ejecutar posts an action to a static queue; the
 * action starts the program's Main, waits for the visible MainForm and runs the test's script.
 * Dialogs are answered by one-shot polling timers from Cuando or Responder, which must be created
 * before the click that opens the dialog. Controls are reached through MainForm's private fields
 * by reflection. The stub's task files are read back into dictionaries and into sorted alarm lines
 * for assertions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CheckTiM.Tests
{
    // Base de las pruebas: cada una en su directorio de trabajo y su almacén de tareas temporales.
    // El programa arranca por su Main en un único hilo de Windows Forms; el guion de la prueba corre
    // en ese hilo con la ventana abierta, y los mensajes modales se contestan con temporizadores.
    public abstract class Prueba : IDisposable
    {
        /// <summary>
        /// Unique per test instance; every other path here is built from it.
        /// </summary>
        protected readonly string Dir;
        protected string ConfigFile { get { return Path.Combine(Dir, @"C:\ProgramData\CheckTiM\horario_config.json"); } }
        /// <summary>
        /// Matches the stub's layout: TASKSCHEDULER_STUB_DIR is Dir/tareas, and the stub makes one
        /// subdirectory per scheduler folder, so CheckTiM's task files land here.
        /// </summary>
        protected string CarpetaTareas { get { return Path.Combine(Dir, "tareas", "CheckTiM"); } }

        protected Prueba()
        {
            // A GUID in "N" format gives each test a fresh directory name, so files left by one
            // test never reach the next.
            Dir = Path.Combine(Path.GetTempPath(), "checktim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // The working directory and the environment variable are both process-wide. The
            // assembly attribute runs the tests one at a time, so each test sees only its own
            // values.
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STUB_DIR", Path.Combine(Dir, "tareas"));
        }

        public void Dispose()
        {
            // Moves out of Dir before deleting it, so it is no longer the working directory; any
            // failure to delete is ignored.
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// Static and shared by all tests. Queued actions run in order on the single thread started
        /// below.
        /// </summary>
        private static readonly BlockingCollection<Action> Cola = new BlockingCollection<Action>();
        /// <summary>
        /// Holds the Avisos created during the current Ejecutar; their timers are disposed once
        /// Main returns.
        /// </summary>
        private static readonly List<Aviso> Pendientes = new List<Aviso>();

        static Prueba()
        {
            // The consuming loop never ends on its own. As a background thread it does not keep
            // the test process alive.
            Thread hilo = new Thread(() => { foreach (Action a in Cola.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and the apartment has to be set
            // before Start.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
        }

        protected static void Main(params string[] args)
        {
            // MainForm's entry point is private and static, so it is found by reflection. The
            // TargetInvocationException wrapper is removed, and the inner exception is rethrown
            // with its original stack trace.
            try { typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // Abre la ventana con Main, corre el guion y la cierra con 'Salir' (sin guardar) si sigue abierta
        protected static void Ejecutar(Action<MainForm> guion)
        {
            // Keeps only the first failure, whether it comes from the script, the watchdog or
            // Main.
            Exception error = null;
            ManualResetEventSlim hecho = new ManualResetEventSlim();
            Cola.Add(() =>
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
                t.Tick += (s, e) =>
                {
                    // Polls every 50 ms until a MainForm is visible, then stops, so the script
                    // runs exactly once.
                    MainForm f = Application.OpenForms.OfType<MainForm>().FirstOrDefault(x => x.Visible);
                    if (f == null) return;
                    t.Stop();
                    try { guion(f); } catch (Exception ex) { error = error ?? ex; }
                    // If the script left the window open, it is closed through 'Salir', answering
                    // 'No' to the unsaved-changes question so nothing is saved.
                    if (!f.IsDisposed && f.Visible) { Responder("Cambios sin guardar", "No"); Pulsar(f, "Salir"); }
                };
                // Un diálogo que nadie contesta se cierra, y la prueba falla
                List<Form> vistos = new List<Form>();
                // A dialog seen on one tick is remembered. If it is still open on the next tick, 3
                // s later, it is closed and the test fails, so an unanswered dialog stays open
                // between 3 and 6 seconds.
                System.Windows.Forms.Timer vigia = new System.Windows.Forms.Timer { Interval = 3000 };
                vigia.Tick += (s, e) =>
                {
                    foreach (Form dlg in Application.OpenForms.Cast<Form>().Where(x => !(x is MainForm) && x.Visible).ToList())
                    {
                        if (!vistos.Contains(dlg)) { vistos.Add(dlg); continue; }
                        error = error ?? new Exception("Diálogo sin contestar: " + dlg.Text);
                        dlg.Close();
                    }
                };
                t.Start();
                vigia.Start();
                // Main runs synchronously on this thread, and the timers above tick while it runs;
                // everything after it is cleanup.
                try { Main(); } catch (Exception ex) { error = error ?? ex; }
                t.Dispose();
                vigia.Dispose();
                // Answers that were registered but never triggered are stopped here, and their
                // Respondido stays false.
                foreach (Aviso a in Pendientes) a.Temporizador.Dispose();
                Pendientes.Clear();
                hecho.Set();
            });
            // The caller waits on its own thread for up to 60 seconds, then rethrows the first
            // recorded error with its original stack.
            if (!hecho.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("La ventana no se cerró");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public class Aviso
        {
            /// <summary>
            /// Respondido turns true once the dialog has appeared; Texto holds the message text
            /// when the dialog exposes it.
            /// </summary>
            public bool Respondido;
            public string Texto;
            public System.Windows.Forms.Timer Temporizador;
        }

        // Cuando se abra el diálogo con ese título, hace con él la acción (una sola vez)
        protected static Aviso Cuando(string titulo, Action<Form> accion)
        {
            // A modal dialog blocks the script until it closes, so this must be set up before the
            // action that opens it. The 50 ms timer keeps ticking while the dialog is open.
            Aviso aviso = new Aviso { Temporizador = new System.Windows.Forms.Timer { Interval = 50 } };
            aviso.Temporizador.Tick += (s, e) =>
            {
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == titulo && x.Visible);
                if (dlg == null) return;
                // The timer stops at the first match, so one Aviso acts on only one dialog.
                aviso.Temporizador.Stop();
                aviso.Respondido = true;
                // Read from a private field named msgbox_text when the dialog's type has one;
                // otherwise Texto stays null.
                FieldInfo texto = dlg.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (texto != null) aviso.Texto = (string)texto.GetValue(dlg);
                accion(dlg);
            };
            Pendientes.Add(aviso);
            aviso.Temporizador.Start();
            return aviso;
        }

        protected static Aviso Responder(string titulo, string boton) { return Cuando(titulo, dlg => Pulsar(dlg, boton)); }

        protected static T Buscar<T>(Control raiz, string texto) where T : Control
        {
            foreach (Control c in raiz.Controls)
            {
                // Searches depth-first in Controls order and returns the first match, or null if
                // nothing matches. '&' is removed so that mnemonic markers in captions do not
                // block a match.
                if (c is T && c.Text.Replace("&", "") == texto) return (T)c;
                T hijo = Buscar<T>(c, texto);
                if (hijo != null) return hijo;
            }
            return null;
        }

        /// <summary>
        /// With no matching button Buscar returns null, and this call throws, which fails the test.
        /// </summary>
        protected static void Pulsar(Control raiz, string texto) { Buscar<Button>(raiz, texto).PerformClick(); }

        protected static T Campo<T>(MainForm f, string nombre)
        {
            // Reads a private instance field of MainForm by name; a wrong name or a wrong type
            // throws.
            return (T)typeof(MainForm).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        protected static GridRowControls Fila(MainForm f, string clave, int dia)
        {
            // The grid is keyed first by tab key ('Sem1', 'Sem2', 'Sem3', 'Verano'), then by day,
            // from 0 for Monday to 6 for Sunday.
            return Campo<Dictionary<string, List<GridRowControls>>>(f, "ControlesCuadricula")[clave][dia];
        }

        // Marca el día y escribe sus horas
        protected static void Dia(MainForm f, string clave, int dia, params string[] horas)
        {
            GridRowControls c = Fila(f, clave, dia);
            // The day is ticked first, because its time boxes stay disabled until then. The given
            // times fill Txt in order, and any boxes past them are left as they were.
            c.Chk.Checked = true;
            for (int i = 0; i < horas.Length; i++) c.Txt[i].Text = horas[i];
        }

        /// <summary>
        /// An empty masked box trims down to its ':' literal, and that is returned as an empty
        /// string.
        /// </summary>
        protected static string Hora(MaskedTextBox m) { return m.Text.Trim() == ":" ? "" : m.Text.Trim(); }

        // Las tareas del almacén del sustituto del Programador: nombre -> (clave -> valor)
        protected Dictionary<string, Dictionary<string, string>> Tareas()
        {
            Dictionary<string, Dictionary<string, string>> tareas = new Dictionary<string, Dictionary<string, string>>();
            // A missing folder means no tasks, not an error.
            if (!Directory.Exists(CarpetaTareas)) return tareas;
            foreach (string f in Directory.GetFiles(CarpetaTareas))
                tareas[Path.GetFileNameWithoutExtension(f)] = File.ReadAllLines(f).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            return tareas;
        }

        // Las alarmas como "días|semanas|inicio|fin", ordenadas
        protected List<string> Alarmas()
        {
            // Sorted with the default string comparer, the same one SortedSet uses in the tests,
            // so Assert.Equal can compare the two element by element.
            return Tareas().Values.Select(t => t["DaysOfWeek"] + "|" + t["WeeksInterval"] + "|" + t["StartBoundary"] + "|" + t["EndBoundary"]).OrderBy(x => x).ToList();
        }

        protected static DateTime LunesActual
        {
            // Steps back to Monday: Sunday (0) goes back (0+6)%7 = 6 days, Monday goes back 0 days
            // and Wednesday goes back 2.
            get { DateTime hoy = DateTime.Now.Date; return hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)); }
        }

        protected static string Alarma(int dias, int semanas, DateTime inicio, DateTime? fin = null)
        {
            // The start is printed with ':00' seconds, and an end, when given, is printed at
            // 23:59:59 of that date; with no end the last field is empty. For example, Alarma(2,
            // 1, Monday at 07:55) gives '2|1|<Monday>T07:55:00|'.
            return dias + "|" + semanas + "|" + inicio.ToString("yyyy-MM-dd'T'HH:mm:ss") + "|" + (fin.HasValue ? fin.Value.ToString("yyyy-MM-dd'T'23:59:59") : "");
        }
    }
}
