// SUSTITUTO del Programador de tareas de Windows (la clase COM "Schedule.Service"), que fuera de Windows no existe.
// MainForm lo crea en lugar del servicio real cuando no corre en Windows. Solo tiene los miembros que MainForm usa.
// Guarda lo registrado en disco, bajo el directorio de la variable de entorno TASKSCHEDULER_STUB_DIR
// (si no está, TaskSchedulerStub en los datos locales del usuario): un directorio por carpeta del Programador
// y un fichero de texto por tarea (<nombre>.txt) con su desencadenador y su acción. No ejecuta ninguna tarea.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TaskSchedulerStub
{
    public class ScheduleService
    {
        private string Raiz;

        public void Connect()
        {
            Raiz = Environment.GetEnvironmentVariable("TASKSCHEDULER_STUB_DIR");
            if (string.IsNullOrEmpty(Raiz)) Raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskSchedulerStub");
            Directory.CreateDirectory(Raiz);
        }

        // Como el servicio real, falla si la carpeta no existe
        public TaskFolder GetFolder(string ruta)
        {
            string dir = Path.Combine(Raiz, ruta.Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("No existe la carpeta " + ruta);
            return new TaskFolder(dir);
        }

        public TaskDefinition NewTask(int flags) { return new TaskDefinition(); }
    }

    public class TaskFolder
    {
        private readonly string Dir;
        public TaskFolder(string dir) { Dir = dir; }

        public TaskFolder CreateFolder(string nombre, string sddl)
        {
            string sub = Path.Combine(Dir, nombre);
            Directory.CreateDirectory(sub);
            return new TaskFolder(sub);
        }

        // Como el servicio real, no borra una carpeta que aún tiene tareas
        public void DeleteFolder(string nombre, int flags) { Directory.Delete(Path.Combine(Dir, nombre)); }

        /// <summary>
        /// Empty here; the real service applies the SDDL to the folder.
        /// </summary>
        public void SetSecurityDescriptor(string sddl, int flags) { }

        public List<RegisteredTask> GetTasks(int flags)
        {
            List<RegisteredTask> tareas = new List<RegisteredTask>();
            foreach (string f in Directory.GetFiles(Dir, "*.txt")) tareas.Add(new RegisteredTask { Name = Path.GetFileNameWithoutExtension(f) });
            return tareas;
        }

        public void DeleteTask(string nombre, int flags) { File.Delete(Path.Combine(Dir, nombre + ".txt")); }

        /// <summary>
        /// Ignores flags, user, password and logon type and always overwrites; the real service
        /// obeys the flags, and TASK_CREATE alone fails if the task exists.
        /// </summary>
        public RegisteredTask RegisterTaskDefinition(string nombre, TaskDefinition definicion, int flags, object usuario, object clave, int tipoInicio)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Trigger t in definicion.Triggers)
                sb.AppendFormat("Trigger={0}\nDaysOfWeek={1}\nWeeksInterval={2}\nStartBoundary={3}\nEndBoundary={4}\n", t.Type, t.DaysOfWeek, t.WeeksInterval, t.StartBoundary, t.EndBoundary);
            foreach (ExecAction a in definicion.Actions)
                sb.AppendFormat("Action={0}\nPath={1}\nArguments={2}\n", a.Type, a.Path, a.Arguments);
            File.WriteAllText(Path.Combine(Dir, nombre + ".txt"), sb.ToString());
            return new RegisteredTask { Name = nombre };
        }
    }

    public class RegisteredTask { public string Name; }

    public class TaskDefinition
    {
        public TaskPrincipal Principal = new TaskPrincipal();
        public TaskSettings Settings = new TaskSettings();
        public TriggerCollection Triggers = new TriggerCollection();
        public ActionCollection Actions = new ActionCollection();
    }

    public class TaskPrincipal { public string UserId; public int LogonType, RunLevel; }

    public class TaskSettings { public bool Enabled, AllowDemandStart, StartWhenAvailable, DisallowStartIfOnBatteries, StopIfGoingOnBatteries; }

    public class Trigger { public int Type, DaysOfWeek, WeeksInterval; public string StartBoundary, EndBoundary; }

    public class TriggerCollection : List<Trigger>
    {
        public Trigger Create(int tipo) { Trigger t = new Trigger { Type = tipo }; Add(t); return t; }
    }

    public class ExecAction { public int Type; public string Path, Arguments; }

    public class ActionCollection : List<ExecAction>
    {
        public ExecAction Create(int tipo) { ExecAction a = new ExecAction { Type = tipo }; Add(a); return a; }
    }
}
