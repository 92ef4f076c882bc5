/*
 * Provides shared startup support for a desktop program: an error log in the per-user local data
 * folder, and handlers that log and show any unhandled exception. It serves the WebView2 managed
 * assemblies from embedded resources through an AssemblyResolve hook, and writes out the native
 * loader that matches the process architecture. It can also install the running executable into a
 * per-user programs folder with shortcuts and an optional Run-key entry, and uninstall it by
 * handing the deletion to a delayed hidden cmd process. Registro must run first, because Apuntar
 * writes nothing while the log path is null. RegistrarEnsamblados must run before any code touches
 * a WebView2 type.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BelneTra.Comun {
  /// <summary>Registro de errores, cargador de WebView2 en la carpeta de datos por usuario, y autoinstalación en
  /// %LocalAppData%\Programs — sin instalador aparte.</summary>
  static class Instalador {
    /// <summary>
    /// True for any UI language other than Spanish, so T returns the English text everywhere else.
    /// </summary>
    static readonly bool EN = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "es";
    static string T(string es, string en) { return EN ? en : es; }
    /// <summary>
    /// Per-user Run key, whose values Windows launches at logon.
    /// </summary>
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Full log path; stays null until Registro sets it, so logging is a no-op before then.
    /// </summary>
    static string registro;

    /// <summary>Deja un registro de errores en LocalAppData\{nombre}\registro.txt (se vacía al pasar de ~200 KB,
    /// con un «inicio») y muestra cualquier error no capturado.</summary>
    public static void Registro(string nombre) {
      registro = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nombre, "registro.txt");
      // ThreadException covers exceptions on the WinForms UI thread and UnhandledException covers
      // the rest; ExceptionObject may not be an Exception, and then e is null and the dialog shows
      // "?".
      Application.ThreadException += (o, a) => Error(nombre, a.Exception);
      AppDomain.CurrentDomain.UnhandledException += (o, a) => Error(nombre, a.ExceptionObject as Exception);
      Apuntar("inicio " + Application.ExecutablePath);
    }

    public static void Apuntar(string texto) {
      try {
        if (registro == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(registro));
        // Past 200000 bytes the whole file is deleted rather than trimmed, so the append below
        // starts a fresh log.
        if (File.Exists(registro) && new FileInfo(registro).Length > 200000) File.Delete(registro);
        // Any I/O failure is swallowed, so logging never throws into its callers, including the
        // exception handlers.
        File.AppendAllText(registro, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine);
      } catch {}
    }

    /// <summary>
    /// Called with a "file:stream" path to remove an NTFS alternate data stream by name.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool DeleteFile(string ruta);

    static void Error(string nombre, Exception e) {
      // Logging comes before the dialog, so the record exists even if the message box cannot be
      // shown.
      Apuntar("ERROR " + e);
      try {
        MessageBox.Show(T("Algo ha fallado: ", "Something went wrong: ") + (e == null ? "?" : e.Message) + "\n\n" + registro,
            nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
      } catch {}
    }

    /// <summary>Las DLL de Microsoft.Web.WebView2.* y el cargador de cada arquitectura van como recursos
    /// dentro de este ensamblado. El cargador se escribe donde apunta <see cref="PrepararCargador"/>.</summary>
    static readonly Dictionary<string, Assembly> cargados = new Dictionary<string, Assembly>();
    /// <summary>
    /// Reads a whole embedded resource into memory; returns null when no resource has that name.
    /// </summary>
    static byte[] Recurso(string nombre) {
      using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre)) {
        if (s == null) return null;
        byte[] bytes = new byte[s.Length];
        // Read may return fewer bytes than requested, so the loop keeps reading at the current
        // offset until the buffer is full.
        for (int leido = 0; leido < bytes.Length; ) leido += s.Read(bytes, leido, bytes.Length - leido);
        return bytes;
      }
    }
    /// <summary>
    /// AssemblyResolve is raised only after normal probing fails; the handler maps just the two
    /// WebView2 assembly names to resources and returns null for everything else, so other
    /// resolution carries on.
    /// </summary>
    public static void RegistrarEnsamblados() {
      AppDomain.CurrentDomain.AssemblyResolve += (o, a) => {
        string nombre = new AssemblyName(a.Name).Name;
        string recurso = nombre == "Microsoft.Web.WebView2.Core" ? "wv2core"
                       : nombre == "Microsoft.Web.WebView2.WinForms" ? "wv2winforms"
                       : null;
        if (recurso == null) return null;
        // The lock and cache load each assembly once even with repeated or concurrent requests; a
        // missing resource is cached as null, so it is not searched again.
        lock (cargados) {
          Assembly ya;
          if (cargados.TryGetValue(recurso, out ya)) return ya;
          byte[] dll = Recurso(recurso);
          ya = dll == null ? null : Assembly.Load(dll);
          cargados[recurso] = ya;
          return ya;
        }
      };
    }
    /// <summary>Escribe el cargador de WebView2 de la arquitectura del proceso en
    /// LocalAppData\{nombre}\WebView2Loader\{arq} y apunta el SDK ahí. [MethodImpl(NoInlining)] retrasa
    /// la carga del código de WebView2 hasta que Main haya llamado a esto.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepararCargador(string nombre) {
      // An environment value of ARM64, in any case, selects arm64; otherwise process bitness
      // chooses, so a 64-bit process loads resource "loader-x64".
      string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
      string arq = pa.ToUpperInvariant() == "ARM64" ? "arm64" : (Environment.Is64BitProcess ? "x64" : "x86");
      byte[] dll = Recurso("loader-" + arq);
      // Without a matching resource nothing is written and the SDK keeps its default loader
      // lookup.
      if (dll == null) return;
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nombre, "WebView2Loader", arq);
      string loader = Path.Combine(dir, "WebView2Loader.dll");
      try {
        Directory.CreateDirectory(dir);
        // The file is rewritten only when it is missing or its size differs from the embedded
        // bytes; write failures, such as a file held open by another copy, are ignored and the
        // existing file stays.
        if (!File.Exists(loader) || new FileInfo(loader).Length != dll.Length) File.WriteAllBytes(loader, dll);
      } catch { }
      // The folder is set even if the write above failed.
      CoreWebView2Environment.SetLoaderDllFolderPath(dir);
    }

    // ---------- autoinstalación ----------
    public static string Carpeta(string nombre) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", nombre); }
    /// <summary>
    /// Compares the running executable's folder with Carpeta, ignoring case and trailing
    /// backslashes, so "...\Programs\X\" matches "...\programs\x".
    /// </summary>
    public static bool Instalado(string nombre) {
      string aqui = Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath)).TrimEnd('\\');
      return string.Equals(aqui, Path.GetFullPath(Carpeta(nombre)).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object by late binding; the ",0" icon location
    /// takes the target's first icon.
    /// </summary>
    static void AccesoDirecto(string lnk, string destino, string descripcion) {
      try {
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type s = sc.GetType();
        s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { destino });
        s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(destino) });
        s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { descripcion });
        s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { destino + ",0" });
        s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
      } catch {}                                 // el acceso directo es cosmético; el programa se ejecuta igual
    }
    /// <summary>
    /// Start menu and desktop shortcut paths, shared by install and uninstall so both act on the
    /// same files.
    /// </summary>
    static string[] Accesos(string nombre) {
      return new string[] {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), nombre + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), nombre + ".lnk") };
    }
    public static bool AlIniciar(string nombre) {
      // Only the presence of the value counts, not whether it points at the current executable.
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) return k != null && k.GetValue(nombre) != null;
    }
    public static void CambiarAlIniciar(string nombre, bool si, string exe) {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) {
        // The path is quoted so spaces survive when the command line is run at logon; deleting
        // passes false, so an absent value does not throw.
        if (si) k.SetValue(nombre, "\"" + exe + "\"");
        else k.DeleteValue(nombre, false);
      }
    }
    static void CerrarCopia(string exe) {       // pide a la copia que ya está corriendo (/cerrar) que se cierre
      // Runs the installed copy with /cerrar and waits up to 5 s for it, then 1.5 s more so the
      // windows it asked to close can exit and free the file before it is overwritten.
      try { if (!File.Exists(exe)) return; var p = Process.Start(new ProcessStartInfo(exe, "/cerrar") { UseShellExecute = false }); if (p != null) p.WaitForExit(5000); Thread.Sleep(1500); } catch { }
    }
    /// <summary>Si el programa aún no está instalado, pregunta. Devuelve true si lo instaló y se reabre
    /// desde su carpeta — entonces el llamador sale en silencio y deja ESA copia haciendo el trabajo.
    /// «antes» recibe la ruta del ejecutable instalado, antes de arrancarlo.</summary>
    public static bool OfrecerInstalar(string nombre, string exeNombre, string queHace, Action<string> antes) {
      Apuntar("instalado: " + Instalado(nombre) + " (" + Carpeta(nombre) + ")");
      // When already running from the install folder this returns false and the caller continues
      // normally.
      if (Instalado(nombre)) return false;
      var r = MessageBox.Show(T("¿Instalar " + nombre + " en este equipo?\n\n"
          + queHace
          + "\n\nSe copia en tu carpeta de programas (no necesita administrador) y crea accesos directos en el menú Inicio y el Escritorio."
          + "\n\n«No» lo abre sin instalar.",
          "Install " + nombre + " on this computer?\n\n" + queHace
          + "\n\nIt is copied to your programs folder (no admin rights needed) with shortcuts in the Start menu and on the Desktop.\n\n'No' opens it without installing."),
          nombre, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
      // Cancel ends the whole process at once; No returns false, so the program runs from where it
      // is.
      if (r == DialogResult.Cancel) Environment.Exit(0);
      if (r != DialogResult.Yes) return false;

      string carpeta = Carpeta(nombre);
      string dest = Path.Combine(carpeta, exeNombre);
      try {
        CerrarCopia(dest);                                                 // si ya había una corriendo, se cierra para poder reemplazarla
        Directory.CreateDirectory(carpeta);
        // Overwrite is allowed, so installing again replaces an older installed copy.
        File.Copy(Application.ExecutablePath, dest, true);                // recopia (actualiza la versión instalada)
        // Removes the Zone.Identifier stream that marks a file as downloaded; the result is not
        // checked, so a copy without the stream is fine.
        DeleteFile(dest + ":Zone.Identifier");
        foreach (string lnk in Accesos(nombre)) AccesoDirecto(lnk, dest, nombre);
        // The callback runs after the copy and shortcuts exist, but before the autostart question
        // and the launch.
        if (antes != null) antes(dest);
        bool auto = MessageBox.Show(T("¿Abrir " + nombre + " automáticamente al iniciar Windows?",
            "Open " + nombre + " automatically when Windows starts?"), nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        CambiarAlIniciar(nombre, auto, dest);
        // Returning true tells the caller to exit, so only the installed copy keeps running.
        Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true, WorkingDirectory = carpeta });
        return true;
      } catch (Exception e) {
        // Any failure in copying, shortcuts or registry ends here, and the program runs
        // uninstalled.
        MessageBox.Show(T("No se ha podido instalar: ", "Could not install: ") + e.Message + "\n\n"
            + T("Se abre sin instalar.", "It opens without installing."),
            nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
      }
    }
    /// <summary>Quita el inicio automático y los accesos y cede a un cmd oculto que borra la carpeta del
    /// programa y las de sus ajustes.</summary>
    public static bool Desinstalar(string nombre) {
      if (MessageBox.Show(T("¿Desinstalar " + nombre + "? Se quitan el programa, sus accesos directos y sus ajustes.",
          "Uninstall " + nombre + "? The program, its shortcuts and its settings are removed."),
          nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
      // The executable path is not used when removing the entry, so null is passed.
      try { CambiarAlIniciar(nombre, false, null); } catch { }
      foreach (string lnk in Accesos(nombre)) { try { File.Delete(lnk); } catch { } }
      // cmd waits 3 seconds so this process can exit and release its files, then removes the
      // program folder and the roaming and local folders named after the program; each "&" step
      // runs whether or not the previous one failed.
      string quitar = string.Format("/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{0}\" & rmdir /s /q \"{1}\" & rmdir /s /q \"{2}\"",
        Carpeta(nombre),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), nombre),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nombre));
      try { Process.Start(new ProcessStartInfo("cmd.exe", quitar) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false }); }
      catch { }
      // Returns true once the user has confirmed, even if cmd could not be started.
      return true;
    }

    /// <summary>Texto que va al final del exe, tras la última aparición de la marca en sus últimos 8 KB.</summary>
    public static string Anexo(string marca) {
      try {
        using (FileStream f = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
          // At most the last 8192 bytes are read; a smaller file is read whole from its start.
          int n = (int)Math.Min(8192, f.Length);    // la marca va en la cola
          f.Seek(-n, SeekOrigin.End);
          byte[] buf = new byte[n];
          f.Read(buf, 0, n);
          // ASCII decoding matches the marker byte for byte; bytes above 127 turn into '?'.
          string s = Encoding.ASCII.GetString(buf);
          int i = s.LastIndexOf(marca, StringComparison.Ordinal);
          // If the tail ends with the marker followed by "abc\r\n", the result is "abc"; a missing
          // marker or any error yields an empty string.
          return i >= 0 ? s.Substring(i + marca.Length).Trim('\r', '\n', ' ', '\0') : "";
        }
      } catch { return ""; }
    }
  }
}
