using System.Windows.Forms;

namespace HugeLauncher.Ui
{
    internal enum SteveMode { Idle, Acting }

}
