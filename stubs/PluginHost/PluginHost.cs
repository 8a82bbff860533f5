// Stand-in for the hub program that loads plugins, and only the part of it that this plugin meets:
// it loads the plugin assembly named on the command line, creates each CFCPlugin in it, prints its
// information and loads it. Each line read from standard input is then published as the hub's
// current PIN; an empty line or the end of input unloads the plugins, and the program exits.
using System;
using System.Linq;
using System.Reflection;
using Intel.CFC.Plugin;
using Microsoft.Win32;

namespace PluginHost
{
    static class PluginHost
    {
        // The trailing separator gives this key a handle of its own in Mono's registry emulation,
        // which confuses two open keys of one name on different threads (the plugin reads the PIN
        // on its thread all the time) and then drops a value.
        const string UniteRegKey = @"Software\Intel\Unite\";

        static void Main(string[] args)
        {
            var plugins = Assembly.LoadFrom(args[0]).GetTypes()
                .Where(type => typeof(CFCPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (CFCPlugin)Activator.CreateInstance(type)).ToList();
            foreach (CFCPlugin plugin in plugins)
            {
                PluginInfo info = plugin.GetPluginInfo();
                Console.WriteLine($"{info.Name} {{{info.Id}}}\n{info.Description}\n{info.Company}\n{plugin.GetHubText()}");
                plugin.Load();
            }
            string pin;
            while (!string.IsNullOrEmpty(pin = Console.ReadLine()))
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UniteRegKey))
                    key.SetValue("CurrentPin", pin);
            foreach (CFCPlugin plugin in plugins)
                plugin.UnLoad();
        }
    }
}
