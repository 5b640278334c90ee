/*
 * Stand-in for the Microsoft.Web.WebView2.WinForms assembly, built on machines other than Windows
 * in place of the package's. The control shows what the headless Chromium behind its CoreWebView2
 * renders at the control's size, and passes mouse clicks and the wheel on to the page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Bitmap frame;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 view = await CoreWebView2.Start(environment, Width, Height, action => BeginInvoke(action));
            view.Frame += ShowFrame;
            CoreWebView2 = view;
            // The window may have been resized while Chromium started.
            await view.Resize(Width, Height);
        }

        private void ShowFrame(byte[] png)
        {
            Bitmap next = new Bitmap(new MemoryStream(png));
            try {
                BeginInvoke((Action)delegate {
                    if (frame != null) frame.Dispose();
                    frame = next;
                    Invalidate();
                });
            } catch (InvalidOperationException) { next.Dispose(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
            base.OnPaint(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) CoreWebView2.Resize(Width, Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            Mouse("mousePressed", e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Mouse("mouseReleased", e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Mouse("mouseWheel", e);
        }

        private void Mouse(string type, MouseEventArgs e)
        {
            // MouseButtons' names, lowercased, are the protocol's: left, middle, right and none.
            if (CoreWebView2 != null) CoreWebView2.Mouse(type, e.X, e.Y, e.Button.ToString().ToLowerInvariant(), e.Delta);
        }

        protected override void Dispose(bool disposing)
        {
            // Chromium ends with the control.
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
