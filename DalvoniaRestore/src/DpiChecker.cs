using System.Windows.Forms;
using System.Drawing;

namespace Dalvonia
{
    public sealed class DpiChecker
    {
        public int dpiHorizontalResolution;

        private static DpiChecker instance = null;
        private static readonly object padlock = new object();

        DpiChecker()
        {
        }

        public static DpiChecker Instance(Form f)
        {
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new DpiChecker();
                    instance.DpiCheck(f);
                }
                return instance;
            }
        }

        void DpiCheck(Form f)
        {
            using (Graphics graphics = f.CreateGraphics())
            {
                dpiHorizontalResolution = (int)graphics.DpiX;
            }
        }
    }
}
