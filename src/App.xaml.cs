/*
 * Lets the program load assemblies stored inside its own executable: the constructor subscribes to
 * the domain's AssemblyResolve event, and when the runtime cannot find an assembly the handler
 * picks an embedded resource whose name ends with that assembly's file name and loads it from its
 * bytes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Talnoren.WinDACPUtility
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly parent = Assembly.GetExecutingAssembly();
            // A requested name such as "HttpServer, Version=..., Culture=neutral" becomes
            // "HttpServer.dll".
            string dllName = args.Name.Split(new char[]{','})[0] + ".dll";

            string resourceName = parent.GetManifestResourceNames().FirstOrDefault(s => s.EndsWith(dllName));

            if (string.IsNullOrEmpty(resourceName))
                return null;

            using (System.IO.Stream stream = parent.GetManifestResourceStream(resourceName))
            {
                if (stream == null)    
                    return null;    
                byte[] block = new byte[stream.Length];    
                stream.Read(block, 0, block.Length);    
                return Assembly.Load(block);
            }
        }
    }
}
