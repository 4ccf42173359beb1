// Stand-in for the Pocket PC soft keyboard (Microsoft.WindowsCE.Forms.InputPanel), which a desktop
// has no counterpart for. It keeps only the members the outliner calls: Enabled, EnabledChanged
// and VisibleDesktop, the screen area left above the panel (26 is the device's title bar).
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel
    {
        private bool enabled;

        public event EventHandler EnabledChanged;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                {
                    return;
                }
                enabled = value;
                EnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Rectangle VisibleDesktop
        {
            get { return new Rectangle(0, 26, 240, enabled ? 188 : 268); }
        }
    }
}
