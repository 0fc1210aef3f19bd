/*
 * Empty subclass of the Windows Forms MenuItem, used for tray menu items.
 */
using System.Windows.Forms;


namespace SelroTec.PohodaConnector.WpfComponents
{
    public class WelsalorMenuItem : MenuItem
    {
        public WelsalorMenuItem()
        {
        }
    }
}
