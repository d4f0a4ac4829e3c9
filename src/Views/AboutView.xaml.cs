using System.Reflection;
using System.Windows.Controls;

namespace PowerPulseWin.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            // Only major and minor are shown; a missing version prints "v.".
            txtVersion.Text = $"v{ver?.Major}.{ver?.Minor}";
        }
    }
}
