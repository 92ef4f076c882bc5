/*
 * Tests the strip through its internal fields, using the stubs, by opening real windows and
 * comparing their position with the primary screen's bounds. The static constructor runs once,
 * before any test. Avisar calls the protected WndProc by reflection to imitate shell
 * notifications. The tests share the settings file and the startup entry on disk, so the edge one
 * test chooses is the edge the next strip opens on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BelneTra.Comun;
using Xunit;

namespace RalteTo {
/// <summary>La franja, sus ajustes y el registro, con las versiones de sustitución de stubs/ (véase README).</summary>
public class Pruebas {
  /// <summary>
  /// The screen bounds are read once, when the test class is loaded.
  /// </summary>
  static readonly System.Drawing.Rectangle Pantalla = Screen.PrimaryScreen.Bounds;

  static Pruebas() {                          // como Main: antes de cargar el código que usa WebView2
    Instalador.RegistrarEnsamblados();
    Instalador.PrepararCargador(Txt.Nombre);
  }

  /// <summary>
  /// Show creates the handle, which docks the strip, and runs OnLoad, which sets the address.
  /// </summary>
  static Cinta Abrir(bool ajustes) { var c = new Cinta(ajustes); c.Show(); return c; }

  static void Avisar(Cinta c, int abn, int lParam) {
    // An lParam of 1 imitates a full-screen program opening, and 0 imitates it leaving.
    object[] m = { Message.Create(c.Handle, c.mensaje, (IntPtr)abn, (IntPtr)lParam) };
    typeof(Cinta).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, m);
  }

  [Fact]
  public void ArrancaAbajoATodoElAnchoConLaWeb() {
    using (var c = Abrir(false)) {
      // Expects the bottom edge, which the settings file gives when it is missing or holds abajo.
      Assert.Equal(Pantalla.Left, c.Left); Assert.Equal(Pantalla.Width, c.Width); Assert.Equal(Pantalla.Bottom, c.Bottom);
      Assert.Equal(new Uri(Txt.Web), c.web.Source);
      Assert.False(c.fila.Visible);
    }
  }

  [Fact]
  public void LosAvisosDeLaBarraLaRecolocanYQuitanSiempreEncima() {
    using (var c = Abrir(false)) {
      Avisar(c, BarraApp.ABN_FULLSCREENAPP, 1);
      Assert.False(c.TopMost);
      Avisar(c, BarraApp.ABN_FULLSCREENAPP, 0);
      Assert.True(c.TopMost);
      // Moving the window away and then sending POSCHANGED shows that Acoplar puts it back.
      c.Top = 0;
      Avisar(c, BarraApp.ABN_POSCHANGED, 0);
      Assert.Equal(Pantalla.Bottom, c.Bottom);
    }
  }

  [Fact]
  public void ArribaSeAplicaYQuedaParaElSiguienteArranque() {
    using (var c = Abrir(true)) {
      Assert.True(c.fila.Visible);
      // The CheckedChanged handler writes the file and docks again at once.
      c.arriba.Checked = true;
      Assert.Equal(Pantalla.Top, c.Top);
    }
    // The new strip reads the edge saved above; the test then returns the setting to the bottom.
    using (var c = Abrir(false)) {
      Assert.Equal(Pantalla.Top, c.Top);
      c.abajo.Checked = true;
      Assert.Equal(Pantalla.Bottom, c.Bottom);
    }
  }

  [Fact]
  public void LaCasillaPoneYQuitaElInicioConWindows() {
    using (var c = Abrir(true)) {
      c.alIniciar.Checked = true;
      Assert.True(Instalador.AlIniciar(Txt.Nombre));
      c.alIniciar.Checked = false;
      Assert.False(Instalador.AlIniciar(Txt.Nombre));
    }
  }

  [Fact]
  public void ElRegistroApuntaElInicioYEmpiezaDeNuevoPasadoElLimite() {
    Instalador.Registro(Txt.Nombre);
    string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Txt.Nombre, "registro.txt");
    Assert.Contains("inicio", File.ReadAllText(f));
    // Over 200000 characters, the next entry is expected to start the file anew as a single line
    // ending in two spaces and the text.
    File.WriteAllText(f, new string('x', 200001));
    Instalador.Apuntar("sigue");
    Assert.EndsWith("  sigue", Assert.Single(File.ReadAllLines(f)));
  }

  [Fact]
  public void DesinstalarQuitaElInicioYCierraLaFranja() {
    Instalador.CambiarAlIniciar(Txt.Nombre, true, Application.ExecutablePath);
    var c = Abrir(true);
    var t = new Timer { Interval = 300 };                 // contesta «Sí» a la pregunta
    // The timer fires while the confirmation dialog is modal; OpenForms[1] is that dialog, and its
    // first control is taken to be the yes button.
    t.Tick += (o, a) => { t.Stop(); ((Button)Application.OpenForms[1].Controls[0]).PerformClick(); };
    t.Start();
    c.desinstalar.PerformClick();
    // PerformClick returns only after the dialog closes, and closing a modeless form disposes it.
    Assert.True(c.IsDisposed);
    Assert.False(Instalador.AlIniciar(Txt.Nombre));
  }
}
}
