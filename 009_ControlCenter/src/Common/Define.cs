using System.Windows;
using System.Windows.Controls;

namespace ControlCenter.Common
{
    public class Define
    {
        public const string REG_KEY_PATH = @"Software\DALTANIA\Control Center";
    }
}
