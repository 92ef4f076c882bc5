// Versión de sustitución de Microsoft.Web.WebView2.Core (de Microsoft) para Mono en Linux, donde la de verdad,
// envoltorio de una DLL de Windows, no corre: sólo los miembros que usa RalteTo.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {}

  public class CoreWebView2Environment {
    public static string CarpetaCargador;
    /// <summary>
    /// Here it only stores the path; the real method points WebView2 at the folder that holds its
    /// loader DLL.
    /// </summary>
    public static void SetLoaderDllFolderPath(string folderPath) { CarpetaCargador = folderPath; }
    /// <summary>Crea la carpeta de datos del usuario, como el entorno de verdad.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
        CoreWebView2EnvironmentOptions options = null) {
      // The browser folder and the options are ignored, and a finished task comes back, while the
      // real method looks for the installed runtime and fails when none is found.
      if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }
}
