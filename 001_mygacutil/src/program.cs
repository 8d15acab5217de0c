/*
 * Installs an assembly into the global assembly cache, removes it, or registers or unregisters it
 * for COM through Publish, picking the action from the first argument and the assembly path from
 * the second.
 */
using System;
using System.EnterpriseServices.Internal;
using System.Windows.Forms;
namespace mygacutil
{
    class Program
    {
        static void Main(string[] args)
        {
            Publish publish = new Publish();
          
            try
            {
                  // With no arguments, args[0] throws, and the catch below reports it.
                  if (args[0].Equals("-gac"))
                {
                    publish.GacInstall(args[1]);
                }
                else if (args[0].Equals("-rgac"))
                {
                    publish.GacRemove(args[1]);
                }
                else if (args[0].Equals("-regasm"))
                {
                    publish.RegisterAssembly(args[1]);
                }
                else if (args[0].Equals("-unregasm"))
                {
                    publish.UnRegisterAssembly(args[1]);
                }
                else
                {
                    // Any unrecognised first argument is taken as the path itself, so "mygacutil
                    // lib.dll" installs lib.dll.
                    publish.GacInstall(args[0]);
                }
               
            }
            catch (Exception ex)
            {
                // Failures appear in a dialog box, not on the console.
                MessageBox.Show(ex.Message, "Error");
            }

        }
    }
}
