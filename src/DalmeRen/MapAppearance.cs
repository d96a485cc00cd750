/*
 * Restyles an existing Windows Forms window with a fixed palette and adds a photo banner docked
 * along its top. Apply returns at once under high contrast. Otherwise it recolors every control
 * recursively through Style and grows the form by the banner's natural height, capped at the
 * screen's working area. It then keeps the banner sized to whatever client height exceeds the
 * original content height. The banner crops a bundled image to fill itself and paints a fading
 * shade and a title on its left side.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DalmeRen
{
    internal static class MapAppearance
    {
        private static readonly Color Paper = Color.FromArgb(255, 254, 249);
        private static readonly Color Ink = Color.FromArgb(36, 76, 59);
        private static readonly Color Cream = Color.FromArgb(243, 241, 232);
        private sealed class MapBanner : Control
        {
            private readonly Bitmap photo;
            private readonly Font title = new Font("Georgia", 20);
            public MapBanner()
            {
                Dock = DockStyle.Top;
                DoubleBuffered = true;
                ResizeRedraw = true;
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("telnelor-group.png"))
                {
                    using (Image image = Image.FromStream(source))
                    {
                        // The embedded image is rescaled once to 2560 pixels wide, keeping its
                        // aspect ratio, so a 1280x720 source becomes 2560x1440. All painting and
                        // sizing read this copy.
                        photo = new Bitmap(image, new Size(2560, (int)Math.Round(2560.0 * image.Height / image.Width)));
                    }
                }
                AccessibleRole = AccessibleRole.Graphic;
                AccessibleName = "TelneLor at spawn";
            }
            public int HeightForWidth(int width)
            {
                // Returns the height at which the control's shape matches the photo's, so at width
                // 640 a 2560x1440 photo gives 360.
                return (int)Math.Round(width * (double)photo.Height / photo.Width);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Width < 1 || Height < 1) return;
                Graphics graphics = e.Graphics;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Taking the smaller ratio gives a source rectangle with the control's aspect that
                // fits inside the photo, so the image fills the control undistorted and the excess
                // is cropped.
                float scale = Math.Min(photo.Width / (float)Width, photo.Height / (float)Height);
                float width = Width * scale;
                float height = Height * scale;
                // Centers the crop on a point 68% down the photo, clamped to stay inside it. With
                // photo height 1440 and crop height 200, y is 979.2 minus 100, which is 879.2.
                float y = Math.Max(0, Math.Min(photo.Height - height, photo.Height * 0.68F - height / 2));
                graphics.DrawImage(photo, ClientRectangle, new RectangleF((photo.Width - width) / 2, y, width, height), GraphicsUnit.Pixel);
                // The shade covers the left 39% of the control and is at least 1 pixel wide, so
                // the gradient brush never gets an empty rectangle.
                Rectangle shade = new Rectangle(0, 0, Math.Max(1, (int)(Width * 0.39)), Height);
                using (LinearGradientBrush brush = new LinearGradientBrush(shade, Color.FromArgb(195, 12, 33, 26), Color.FromArgb(0, 12, 33, 26), 0F))
                {
                    graphics.FillRectangle(brush, shade);
                }
                using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(255, 249, 233)))
                {
                    // Draws the title 17 pixels from the left edge, vertically centered and raised
                    // one pixel.
                    graphics.DrawString("TelneLor", title, titleBrush, 17, (Height - title.GetHeight(graphics)) / 2 - 1);
                }
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    photo.Dispose();
                    title.Dispose();
                }
                base.Dispose(disposing);
            }
        }
        internal static void Apply(Form form)
        {
            // Under high contrast the form keeps its system colors and gets no banner.
            if (SystemInformation.HighContrast) return;
            form.SuspendLayout();
            form.BackColor = Cream;
            foreach (Control control in form.Controls) Style(control);
            MapBanner band = new MapBanner();
            Rectangle workingArea = Screen.FromControl(form).WorkingArea;
            // Stores the client height before the banner is added, so the banner only claims space
            // beyond the original content.
            int contentHeight = form.ClientSize.Height;
            form.Height = Math.Min(form.Height + band.HeightForWidth(form.ClientSize.Width), workingArea.Height);
            Action sizeBanner = delegate
            {
                // Caps the banner at its natural height with a floor of 66 pixels, which can
                // overlap content. Natural 360, client 500 and content 400 give a height of 100.
                band.Height = Math.Min(band.HeightForWidth(form.ClientSize.Width), Math.Max(66, form.ClientSize.Height - contentHeight));
            };
            sizeBanner();
            form.Controls.Add(band);
            // Resizes the banner whenever the client area changes, for example when the user
            // resizes the window.
            form.ClientSizeChanged += delegate { sizeBanner(); };
            form.ResumeLayout(true);
        }
        private static void Style(Control control)
        {
            if (control is Panel)
            {
                control.BackColor = Paper;
            }
            else if (control is Button)
            {
                Button button = (Button)control;
                // Only a button whose text is exactly "Install map" gets the dark fill and white
                // text. Every other button gets a pale fill with ink text.
                bool primary = button.Text == "Install map";
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                button.FlatAppearance.BorderColor = primary ? Ink : Color.FromArgb(185, 198, 181);
                button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(56, 96, 71) : Color.FromArgb(230, 236, 223);
                button.BackColor = primary ? Ink : Color.FromArgb(244, 246, 237);
                button.ForeColor = primary ? Color.White : Ink;
                button.Cursor = Cursors.Hand;
            }
            else if (control is Label || control is CheckBox)
            {
                control.ForeColor = Ink;
            }
            // Recursion also styles controls nested inside panels and other containers.
            foreach (Control inside in control.Controls) Style(inside);
        }
    }
}
