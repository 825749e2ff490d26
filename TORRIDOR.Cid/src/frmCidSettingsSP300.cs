/*
 * Fills the PAX settings dialog from a "port;baud;timeout;log" string and builds the same string
 * back from the controls. ParameterGet after ParameterSet returns any value the controls accept.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace TORRIDOR.Cid
{
    /// <summary>Settings of a PAX reader: the parameter string "port;baud;timeout;log".</summary>
    public partial class frmCidSettingsSP300 : Form
    {
        public frmCidSettingsSP300()
        {
            InitializeComponent();
            // The port list is read from the machine at construction. cmbPort stays editable, so a
            // saved port that is absent can still be shown.
            cmbPort.Items.AddRange(SerialPort.GetPortNames());
            cmbBaudRate.SelectedItem = "115200";
        }

        public void ParameterSet(string parameter)
        {
            // Missing or empty fields keep the current control values. The log flag is the
            // exception: it is cleared unless the fourth field is exactly "1". For example,
            // "COM3;57600;300;1" gives COM3, 57600, a timeout clamped to 179 and the box checked.
            string[] tok = (parameter ?? "").Split(';');
            if (tok.Length > 0 && tok[0].Length > 0)
                cmbPort.Text = tok[0];
            if (tok.Length > 1 && cmbBaudRate.Items.Contains(tok[1]))
                cmbBaudRate.SelectedItem = tok[1];
            int timeout;
            if (tok.Length > 2 && int.TryParse(tok[2], out timeout))
                numTimeout.Value = Math.Max(numTimeout.Minimum, Math.Min(numTimeout.Maximum, timeout));
            chkFileLog.Checked = tok.Length > 3 && tok[3] == "1";
        }

        public string ParameterGet()
        {
            return string.Format("{0};{1};{2};{3}", cmbPort.Text, cmbBaudRate.SelectedItem, (int)numTimeout.Value, chkFileLog.Checked ? "1" : "0");
        }
    }
}
