/*
 * Starts the program. With /cerrar it only closes the windows of other running copies of itself.
 * Otherwise it sets up logging, WebView2 assembly resolution, DPI awareness and visual styles,
 * offers per-user installation, and then allows only one copy through a named mutex. That copy
 * prepares the WebView2 loader and runs a Cinta form, passing whether /ajustes was given. BarraApp
 * holds the shell application-bar interop declarations and constants.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RalteTo {
static class Txt {
  public const string Nombre = "NorteTix Podcasts";
  public const string Web = "https://podcasts.example/";
}

/// <summary>
/// P/Invoke declarations for registering a window as a shell application bar through
/// SHAppBarMessage, with its message, edge and notification codes.
/// </summary>
static class BarraApp {
  [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] public static extern int RegisterWindowMessage(string msg);
  [DllImport("shell32.dll")] public static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);
  [StructLayout(LayoutKind.Sequential)]
  public struct APPBARDATA {
    public int cbSize; public IntPtr hWnd; public int uCallbackMessage; public int uEdge;
    public RECT rc; public IntPtr lParam;
  }
  [StructLayout(LayoutKind.Sequential)]
  public struct RECT { public int left; public int top; public int right; public int bottom; }
  public const int ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
  public const int ABE_TOP = 1, ABE_BOTTOM = 3;
  public const int ABN_POSCHANGED = 1, ABN_FULLSCREENAPP = 2;
}

static class Programa {
  [DllImport("user32.dll", EntryPoint = "EnumWindows")]
  private static extern bool EnumWindows(CadaVentana f, IntPtr l);
  private delegate bool CadaVentana(IntPtr h, IntPtr l);
  [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
  private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
  [DllImport("user32.dll", EntryPoint = "PostMessage")]
  private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);

  /// <summary>Envía WM_CLOSE a las ventanas de las demás copias abiertas de este programa.</summary>
  static void CerrarAbierto() {
    int yo = Process.GetCurrentProcess().Id;
    // Matches by process name, so every other process with the same executable name counts as a
    // copy.
    var otros = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)
      .Where(p => p.Id != yo).Select(p => (uint)p.Id).ToList();
    // Walks all top-level windows and posts WM_CLOSE to those owned by the listed processes;
    // returning true keeps the enumeration going.
    EnumWindows((h, l) => { uint pid; GetWindowThreadProcessId(h, out pid);
      if (otros.Contains(pid)) PostMessage(h, 0x10 /* WM_CLOSE */, IntPtr.Zero, IntPtr.Zero);
      return true;
    }, IntPtr.Zero);
  }

  [STAThread]
  static void Main(string[] args) {
    // /cerrar is the argument the installer's CerrarCopia passes, and this copy exits without
    // logging or showing any window.
    if (args.Any(a => a.Equals("/cerrar", StringComparison.OrdinalIgnoreCase))) { CerrarAbierto(); return; }
    BelneTra.Comun.Instalador.Registro(Txt.Nombre);
    // Must come before any code that uses WebView2 types, or those assemblies cannot be resolved
    // from the embedded resources.
    BelneTra.Comun.Instalador.RegistrarEnsamblados();
    BarraApp.SetProcessDPIAware();              // coords de la pantalla igual que las de la ventana (pantallas 4K)
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Ofrece instalar en la carpeta de programas; si acepta, se reabre desde allí y este proceso cede.
    if (BelneTra.Comun.Instalador.OfrecerInstalar(Txt.Nombre, "RalteTo.exe",
        "Los podcasts de Marta Ruiz en una franja fija abajo (o arriba) de la pantalla, con sus mandos.", null)) return;

    bool crear;
    // The mutex is requested already owned; crear is false when another process holds the name,
    // and the using keeps the mutex for the whole run.
    using (new Mutex(true, "RalteTo_una_sola_vez", out crear)) {
      if (!crear) { BelneTra.Comun.Instalador.Apuntar("ya había otra copia abierta"); return; }
      // El cargador de WebView2 se prepara en una carpeta propia y el runtime usa esa.
      BelneTra.Comun.Instalador.PrepararCargador(Txt.Nombre);
      BelneTra.Comun.Instalador.Apuntar("arranca");
      // /ajustes, in any case, becomes a flag passed to the form.
      Arrancar(args.Any(a => a.Equals("/ajustes", StringComparison.OrdinalIgnoreCase)));
    }
  }

  // NoInlining: Main debe llamar a PrepararCargador antes de que se CARGUE el código que usa WebView2.
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Arrancar(bool ajustes) { Application.Run(new Cinta(ajustes)); }
}

}
