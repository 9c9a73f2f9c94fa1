/*
 * Holds a remote name and a local name as a settable string pair.
 */
namespace ControlCenter.Wizard.NetDrive
{
    public class ConnectionData
    {
        public string remoteName { get; set; }
        public string localName { get; set; }
        public ConnectionData() { }
    }
}
