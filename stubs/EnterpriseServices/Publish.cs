// Stand-in for System.EnterpriseServices.Internal.Publish, compiled into mygacutil.
// Mono's own System.EnterpriseServices has this class, but each of these members throws
// NotImplementedException there. This one hands the GAC work on to Mono's gacutil and writes
// the COM registration into Mono's registry itself. Only the members that mygacutil calls.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            RunGacutil("-i \"" + AssemblyPath + "\"");
        }

        public void GacRemove(string AssemblyPath)
        {
            RunGacutil("-u \"" + AssemblyName.GetAssemblyName(AssemblyPath).FullName + "\"");
        }

        public void RegisterAssembly(string AssemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(AssemblyPath);
            foreach (Type type in ComClasses(assembly))
            {
                string clsid = Clsid(type);
                using (RegistryKey progId = Registry.ClassesRoot.CreateSubKey(ProgId(type) + "\\CLSID"))
                {
                    progId.SetValue("", clsid);
                }
                using (RegistryKey server = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid + "\\InprocServer32"))
                {
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", assembly.FullName);
                    server.SetValue("CodeBase", new Uri(assembly.Location).AbsoluteUri);
                    server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                }
            }
        }

        public void UnRegisterAssembly(string AssemblyPath)
        {
            foreach (Type type in ComClasses(Assembly.LoadFrom(AssemblyPath)))
            {
                Registry.ClassesRoot.DeleteSubKeyTree(ProgId(type), false);
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + Clsid(type), false);
            }
        }

        // Public, non-abstract, COM-visible classes that COM can create.
        private static Type[] ComClasses(Assembly assembly)
        {
            return Array.FindAll(assembly.GetExportedTypes(), type =>
                type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null && IsComVisible(type));
        }

        private static bool IsComVisible(Type type)
        {
            ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute))
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return visible == null || visible.Value;
        }

        // Mono's Marshal.GenerateGuidForType gives an empty GUID, so a class without a
        // GuidAttribute gets one made from its full name and its assembly's.
        private static string Clsid(Type type)
        {
            GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute));
            Guid clsid = guid != null ? new Guid(guid.Value)
                : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(type.FullName + ", " + type.Assembly.FullName)));
            return "{" + clsid.ToString().ToUpperInvariant() + "}";
        }

        private static string ProgId(Type type)
        {
            ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
            return progId != null ? progId.Value : type.FullName;
        }

        // Runs Mono's gacutil; with MONO_GAC_PREFIX set, on the GAC under its first entry.
        private static void RunGacutil(string arguments)
        {
            string prefix = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
            if (!string.IsNullOrEmpty(prefix))
            {
                arguments += " -gacdir \"" + prefix.Split(System.IO.Path.PathSeparator)[0] + "/lib\"";
            }
            ProcessStartInfo start = new ProcessStartInfo("gacutil", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process gacutil = Process.Start(start))
            {
                string output = gacutil.StandardOutput.ReadToEnd() + gacutil.StandardError.ReadToEnd();
                gacutil.WaitForExit();
                if (gacutil.ExitCode != 0)
                {
                    throw new InvalidOperationException(output.Trim());
                }
            }
        }
    }
}
