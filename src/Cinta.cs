/*
 * Keeps a borderless, always-on-top window registered with the Windows shell as an appbar 100
 * pixels high across the primary screen's top or bottom edge, with a WebView2 page and a row of
 * settings. Creating the handle registers the appbar and docks it. Choosing an edge saves it to a
 * text file and docks again. Shell notifications on the registered message dock again or drop
 * always-on-top, and closing unregisters. The field borde is the shared state: Datos reads it on
 * every shell call, so it must hold the new edge before Acoplar runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using BelneTra.Comun;

namespace RalteTo {
/// <summary>La franja: barra de aplicación de alto fijo a todo el ancho de la pantalla principal, abajo o arriba,
/// con la web de los podcasts y una fila de ajustes.</summary>
class Cinta : Form {
  const int Alto = 100;
  /// <summary>
  /// Roaming settings file holding the word arriba or abajo for the chosen edge.
  /// </summary>
  static readonly string Ajustes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Txt.Nombre, "borde.txt");
  /// <summary>
  /// RegisterWindowMessage gives the same number for the same string, and the shell sends this
  /// window its appbar notifications with that number.
  /// </summary>
  internal readonly int mensaje = BarraApp.RegisterWindowMessage("RalteTo_BarraApp");
  int borde;
  internal readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
  internal readonly FlowLayoutPanel fila = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
  internal readonly RadioButton abajo = new RadioButton { Text = "Abajo", AutoSize = true }, arriba = new RadioButton { Text = "Arriba", AutoSize = true };
  internal readonly CheckBox alIniciar = new CheckBox { Text = "Abrir al iniciar Windows", AutoSize = true };
  internal readonly Button desinstalar = new Button { Text = "Desinstalar", AutoSize = true };

  public Cinta(bool ajustes) {
    Text = Txt.Nombre; FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
    // A missing file, or any text other than arriba after trimming, gives the bottom edge.
    borde = File.Exists(Ajustes) && File.ReadAllText(Ajustes).Trim() == "arriba" ? BarraApp.ABE_TOP : BarraApp.ABE_BOTTOM;
    (borde == BarraApp.ABE_TOP ? arriba : abajo).Checked = true;
    alIniciar.Checked = Instalador.AlIniciar(Txt.Nombre);
    // The radio button was checked on the line above, before these handlers were attached, so
    // building the form neither writes the file nor docks before a handle exists.
    abajo.CheckedChanged += (o, a) => { if (abajo.Checked) Borde(BarraApp.ABE_BOTTOM); };
    arriba.CheckedChanged += (o, a) => { if (arriba.Checked) Borde(BarraApp.ABE_TOP); };
    // The box was filled from the current startup state before this handler was attached, so
    // setting it did not call CambiarAlIniciar.
    alIniciar.CheckedChanged += (o, a) => Instalador.CambiarAlIniciar(Txt.Nombre, alIniciar.Checked, Application.ExecutablePath);
    Button cerrar = new Button { Text = "Cerrar", AutoSize = true },
      botonAjustes = new Button { Text = "⚙", Dock = DockStyle.Right, Width = 28 };
    desinstalar.Click += (o, a) => { if (Instalador.Desinstalar(Txt.Nombre)) Close(); };   // cierra para que su carpeta se pueda borrar
    cerrar.Click += (o, a) => Close();
    botonAjustes.Click += (o, a) => fila.Visible = !fila.Visible;
    fila.Controls.AddRange(new Control[] { abajo, arriba, alIniciar, desinstalar, cerrar });
    fila.Visible = ajustes;
    // The web view goes first, so as the top of the z-order it is docked last and Fill takes only
    // the space the row and the gear button leave.
    Controls.AddRange(new Control[] { web, fila, botonAjustes });
  }

  /// <summary>
  /// Navigation waits until the environment and the control are ready; the browser data lives under
  /// local AppData, not beside the settings file.
  /// </summary>
  protected override async void OnLoad(EventArgs e) {
    base.OnLoad(e);
    var entorno = await CoreWebView2Environment.CreateAsync(null,
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Txt.Nombre, "WebView2"));
    await web.EnsureCoreWebView2Async(entorno);
    web.Source = new Uri(Txt.Web);
  }

  BarraApp.APPBARDATA Datos() {
    var d = new BarraApp.APPBARDATA { hWnd = Handle, uCallbackMessage = mensaje, uEdge = borde };
    // The shell requires cbSize to hold the struct size, which can only be measured once the
    // struct exists.
    d.cbSize = Marshal.SizeOf(d);
    return d;
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    var d = Datos();
    // ABM_NEW ties the handle to the callback message and must come before the position queries in
    // Acoplar; docking here places the strip before the form is first shown.
    BarraApp.SHAppBarMessage(BarraApp.ABM_NEW, ref d);
    Acoplar();
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
    var d = Datos();
    BarraApp.SHAppBarMessage(BarraApp.ABM_REMOVE, ref d);                // devuelve su sitio a la pantalla
    base.OnFormClosed(e);
  }

  /// <summary>Pide al shell el sitio en el borde, fija ahí el alto y coloca la franja en lo que devuelve.</summary>
  void Acoplar() {
    var d = Datos();
    Rectangle p = Screen.PrimaryScreen.Bounds;
    d.rc = new BarraApp.RECT { left = p.Left, top = p.Top, right = p.Right, bottom = p.Bottom };
    // QUERYPOS trims the proposed full-screen rectangle around other appbars such as the taskbar;
    // only then is it cut to the height. On a 1920x1080 screen with nothing at the bottom, the
    // bottom edge gives top 980 and bottom 1080.
    BarraApp.SHAppBarMessage(BarraApp.ABM_QUERYPOS, ref d);
    if (borde == BarraApp.ABE_TOP) d.rc.bottom = d.rc.top + Alto; else d.rc.top = d.rc.bottom - Alto;
    // SETPOS may adjust the rectangle again, so the window takes its bounds from what the shell
    // returns.
    BarraApp.SHAppBarMessage(BarraApp.ABM_SETPOS, ref d);
    Bounds = Rectangle.FromLTRB(d.rc.left, d.rc.top, d.rc.right, d.rc.bottom);
  }

  /// <summary>Acopla la franja al borde elegido y lo guarda para el siguiente arranque.</summary>
  void Borde(int nuevo) {
    // Datos reads this field, so it must change before Acoplar.
    borde = nuevo;
    Directory.CreateDirectory(Path.GetDirectoryName(Ajustes));
    File.WriteAllText(Ajustes, nuevo == BarraApp.ABE_TOP ? "arriba" : "abajo");
    Acoplar();
  }

  protected override void WndProc(ref Message m) {
    if (m.Msg == mensaje) {
      // POSCHANGED means another appbar or the taskbar moved, so the strip asks for its place
      // again.
      if ((int)m.WParam == BarraApp.ABN_POSCHANGED) Acoplar();
      else if ((int)m.WParam == BarraApp.ABN_FULLSCREENAPP) TopMost = m.LParam == IntPtr.Zero;   // no tapa un programa a pantalla completa
    }
    // Every message, the appbar one included, still goes to the default handling.
    base.WndProc(ref m);
  }
}
}
