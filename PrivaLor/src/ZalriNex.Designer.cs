using System.Diagnostics;

namespace PrivaLor
{
    partial class ZalriNex
    {
        private EventLog eventLog1;

        private void InitializeComponent()
        {
            this.eventLog1 = new EventLog();
            this.eventLog1.Source = "PrivaLor";
            this.eventLog1.Log = "Application";
            this.ServiceName = "PrivaLor";
        }
    }
}
