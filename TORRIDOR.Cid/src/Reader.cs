using System;
using System.Configuration;

namespace TORRIDOR.Cid
{
    /// <summary>
    /// Picks the reader that answers to a name and keeps it. The saved parameter string of a reader
    /// ("port;baud;timeout;log") is read from the application's appSettings under the reader's name.
    /// </summary>
    public class Reader
    {
        private ICidReader reader;

        public object ReaderObject { get { return reader; } }

        public string ReaderName { get { return reader == null ? "" : reader.ReaderName; } }

        public void Init(string name)
        {
            ICidReader[] candidates = { new PaxReaderSP30(), new PaxReaderSP300() };
            reader = null;
            foreach (ICidReader r in candidates)
            {
                if (Array.IndexOf(r.GetReaderList(), name) >= 0)
                    reader = r;
                else
                    ((IDisposable)r).Dispose();
            }
            if (reader == null)
                reader = new TwinReader();
            reader.Init(name);
        }

        public void SettingsRead()
        {
            string saved = reader == null ? null : ConfigurationManager.AppSettings[reader.ReaderName];
            if (!string.IsNullOrEmpty(saved))
                reader.SettingsSet(saved);
        }

        public void SettingsSet(string parameter)
        {
            reader.SettingsSet(parameter);
        }
    }
}
