/*
 * Installs two process-wide hooks at startup: unhandled exceptions are shown in a message box, and
 * assemblies the runtime fails to find are loaded from an x64 or x86 subfolder beside the
 * application, chosen by process bitness.
 */
using System;
using System.Linq;
using System.Windows;

namespace SA01
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Both handlers are attached before base.OnStartup, so code run from the Startup event
            // already has them in place.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += Resolver;
            base.OnStartup(e);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            string inner = "";
            // At most two levels of inner exception are included, each message followed by CRLF.
            if (ex.InnerException != null)
            {
                inner = ex.InnerException.Message + "\r\n";
                if (ex.InnerException.InnerException != null)
                {
                    inner += ex.InnerException.InnerException.Message + "\r\n";
                }
            }
            // The stack trace is cut to its first 1000 characters; a 2500-character trace shows
            // characters 0 to 999.
            MessageBox.Show(ex.Message + "\r\n" + inner + ex.StackTrace.Substring(0, Math.Min(ex.StackTrace.Length, 1000)));
        }
        private System.Reflection.Assembly Resolver(object sender, ResolveEventArgs args)
        {
            try
            {
                // CodeBase is a file URI, so it goes through Uri.LocalPath to get a plain path
                // before the directory is taken.
                var rootPath = System.IO.Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath);
                // AssemblyName drops version and culture, and ".resources" is removed so satellite
                // requests map to the main DLL: "Foo.resources, Culture=de" becomes "Foo.dll".
                var dllName = new System.Reflection.AssemblyName(args.Name).Name.Replace(".resources", "") + ".dll";
                if (!System.IO.File.Exists(rootPath + "\\x64\\" + dllName))
                {
                    // Returning null lets the runtime go on with its normal lookup failure.
                    return null;
                }
                System.Reflection.Assembly result=null;
                
                if (Environment.Is64BitProcess)
                {
                    result = System.Reflection.Assembly.LoadFrom(rootPath + "\\x64\\" + dllName);
                }
                else
                {
                    result = System.Reflection.Assembly.LoadFrom(rootPath + "\\x86\\" + dllName);
                }

                return result;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
