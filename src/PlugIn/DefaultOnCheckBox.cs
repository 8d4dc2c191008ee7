/*
 * A check box that starts checked, used by the older-version warning setting so that it defaults
 * to on.
 */
using System.Web.UI.WebControls;

namespace Dorvatix.WebParts.Providers.PlugIn
{
    internal class DefaultOnCheckBox : CheckBox
    {
        public DefaultOnCheckBox() : base()
        {
            Checked = true;
        }
    }
}
