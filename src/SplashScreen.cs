/*
 * Borderless, centred 400×200 splash form showing the program name. The one static field lets the
 * static Show and Close act on the same instance.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZxLauncher
{
    public class SplashScreen : Form
    {
        private static SplashScreen splashScreen;

        private SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 200);
            Controls.Add(new Label { Text = "ZxLauncher", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font.FontFamily, 24) });
        }

        /// <summary>
        /// The new keyword hides Form.Show, so the cast to Form is what calls the base method.
        /// </summary>
        public static new void Show()
        {
            splashScreen = new SplashScreen();
            ((Form)splashScreen).Show();
        }

        /// <summary>
        /// Throws NullReferenceException if Show was never called, since the field is still null.
        /// </summary>
        public static new void Close()
        {
            ((Form)splashScreen).Close();
        }
    }
}
