/*
 * A label drawn over the progress bars, letting the bar show through its background.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dalvonia
{
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }
    }
}
