using System.Drawing;
using System.Windows.Forms;

namespace DotaInspector {
// The dashboard's button; MatchWindow styles it through FormatButton and StyleMode.
internal sealed class DashboardButton : Button {
    internal DashboardButton() { DoubleBuffered = true; }
}

// Holds the activity text at the top of the dashboard, over the card's own background.
internal sealed class ActivityBanner : Panel {
    internal ActivityBanner() {
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = Color.Transparent;
    }
}
}
