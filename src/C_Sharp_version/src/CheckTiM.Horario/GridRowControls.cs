using System;
using System.Windows.Forms;

namespace CheckTiM
{
    // Referencia a controles de la cuadrícula para que MainForm pueda leer/escribir sin depender a la UI dinámica
    public class GridRowControls
    {
        public string DiaEs;
        public string DiaEn;
        public CheckBox Chk;
        /// <summary>
        /// Always four boxes: entry, exit, afternoon entry, afternoon exit.
        /// </summary>
        public MaskedTextBox[] Txt;
        public Label LblNoche;
        public Action ActualizarNoche;
    }
}
