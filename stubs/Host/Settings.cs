// Stand-in for the host program's settings page base (Quest.Toad.Settings) and the helpers its
// designer code uses (Quest.Toad.Controls, Quest.Toad.UI).
using System.Collections.Generic;
using System.Windows.Forms;
using Quest.Toad.Controls;
using Quest.Toad.UI;

namespace Quest.Toad.Controls
{
    public class HelpTopicProvider
    {
        private readonly Dictionary<Control, string> files = new Dictionary<Control, string>();
        private readonly Dictionary<Control, string> topics = new Dictionary<Control, string>();

        public void SetHelpFile(Control control, string file) { files[control] = file; }
        public void SetHelpTopic(Control control, string topic) { topics[control] = topic; }
    }
}

namespace Quest.Toad.UI
{
    public class GlobalImageListManager
    {
        private readonly Dictionary<object, ImageList> images = new Dictionary<object, ImageList>();

        public void SetGlobalImages(object component, ImageList imageList) { images[component] = imageList; }
    }
}

namespace Quest.Toad.Settings
{
    /// <summary>A page of the settings dialog; the dialog calls SaveConfig on OK.</summary>
    public class ConfigControl : UserControl
    {
        protected HelpTopicProvider helpTopicProvider = new HelpTopicProvider();
        protected GlobalImageListManager globalImageListManager = new GlobalImageListManager();

        public virtual void SaveConfig() { }
    }
}
