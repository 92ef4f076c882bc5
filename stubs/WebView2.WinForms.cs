// Versión de sustitución del control Microsoft.Web.WebView2.WinForms (de Microsoft) para Mono en Linux: no es un
// navegador; pinta la dirección a la que se le envió, para ver en pantalla qué cargó la franja.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    Uri fuente;
    /// <summary>
    /// Returns a finished task and starts no browser, unlike the real control.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { return Task.FromResult(0); }
    /// <summary>
    /// Setting the address only stores it and repaints; the real control navigates to it.
    /// </summary>
    public Uri Source { get { return fuente; } set { fuente = value; Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.DrawString("WebView2: " + fuente, Font, Brushes.Black, 8, 8); }
  }
}
