/*
 * Defines the window's shared LED and label brushes as static readonly fields, each parsed from a
 * hex color once per type, so every use of a color shares one instance.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Platform.Storage;


namespace TimeFactorWorkbench
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// The effect LED pair uses a bright green for lit and a very dark green for unlit.
        /// </summary>
        private static readonly IBrush EffectLedOn = new SolidColorBrush(Color.Parse("#2BFF4A"));
        private static readonly IBrush EffectLedOff = new SolidColorBrush(Color.Parse("#0E3A14"));

        // LED colors / labels
        private static readonly IBrush LedOff = new SolidColorBrush(Color.Parse("#3A2200"));    // dim amber
        /// <summary>
        /// The bright amber partner of LedOff's dim amber.
        /// </summary>
        private static readonly IBrush LedOn = new SolidColorBrush(Color.Parse("#FF9A1F"));    // bright amber
        /// <summary>
        /// This is a separate green from EffectLedOn's shade.
        /// </summary>
        private static readonly IBrush LedGreen = new SolidColorBrush(Color.Parse("#34C759"));    // green

        /// <summary>
        /// Near-white is used for main labels, with a mid-grey for small ones below.
        /// </summary>
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#F2F2F2"));
        private static readonly IBrush SmallLabelBrush = new SolidColorBrush(Color.Parse("#BDBDBD"));
    }
}
