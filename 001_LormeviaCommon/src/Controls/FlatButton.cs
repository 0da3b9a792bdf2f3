using System.Windows.Forms;

namespace Lormevia.Controls
{
    /// <summary>
    /// A flat button that takes no focus cue, as in the maker's dialogs.
    /// </summary>
    public class FlatButton : Button
    {
        public FlatButton()
        {
            FlatStyle = FlatStyle.Flat;
            SetStyle(ControlStyles.Selectable, true);
        }

        protected override bool ShowFocusCues => false;
    }
}
