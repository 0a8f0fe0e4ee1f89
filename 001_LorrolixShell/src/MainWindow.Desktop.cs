/*
 * Remembers where ShieldPopup was anchored so the popup can be moved for a while and then put back
 * where it was.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using FormsClipboard = System.Windows.Forms.Clipboard;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed class ShieldPopupPlacement
    {
        public MainWindow owner;
        public System.Windows.UIElement target;
        public System.Windows.Controls.Primitives.PlacementMode placement;
        public double across;
        public double down;

        /// <summary>
        /// Detaches itself from Closed first, so each registration restores the popup only once,
        /// then writes back the saved target, placement mode and both offsets.
        /// </summary>
        internal void RestorePlacement(object sender, System.EventArgs e)
        {
            owner.ShieldPopup.Closed -= new System.EventHandler(RestorePlacement);
            owner.ShieldPopup.PlacementTarget = target;
            owner.ShieldPopup.Placement = placement;
            owner.ShieldPopup.HorizontalOffset = across;
            owner.ShieldPopup.VerticalOffset = down;
        }
    }
}
