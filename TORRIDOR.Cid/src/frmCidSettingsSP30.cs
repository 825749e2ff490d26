namespace TORRIDOR.Cid
{
    /// <summary>Settings of the PAX SP30: the same parameter string as the SP300's.</summary>
    public class frmCidSettingsSP30 : frmCidSettingsSP300
    {
        public frmCidSettingsSP30()
        {
            Name = "frmCidSettingsSP30";
            Text = "PAX Reader SP30";
        }
    }
}
