// Stand-in for InstallUtil, the host that runs an assembly's installers. Mono's installutil passes
// no /key=value parameters, so this one fills Context.Parameters itself.
// Usage: InstallUtil.exe [/u] [/key=value ...] assembly.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    /// <summary>
    /// Unlike InstallUtil, which rolls back the installers when one throws, this stub calls no
    /// Rollback; it only prints the message and returns 1.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var uninstall = args.Contains("/u");
                var context = new InstallContext();
                foreach (var arg in args.Where(a => a.StartsWith("/") && a.Contains("=")))
                {
                    var split = arg.IndexOf('=');
                    context.Parameters[arg.Substring(1, split - 1)] = arg.Substring(split + 1);
                }

                var assembly = Assembly.LoadFrom(args[args.Length - 1]);
                foreach (var type in assembly.GetTypes())
                {
                    var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (attribute == null || !attribute.RunInstaller)
                    {
                        continue;
                    }
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    if (uninstall)
                    {
                        installer.Uninstall(null);
                    }
                    else
                    {
                        var state = new Hashtable();
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
