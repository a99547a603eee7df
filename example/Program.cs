// The host's part and no more: the front program checks the plug-in's licence module before it starts it.
// The licence check here is the stand-in of stubs/Resto.Front.Api, which refuses every module.
using System;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Host;
using Plugin = Resto.Front.Api.MiviTor.MiviTor;

int moduleId = typeof(Plugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;

if (!Licensing.IsModuleLicensed(moduleId))
{
  Console.WriteLine($"Licence for module {moduleId} refused: the MiviTor plug-in is not started.");
  return 1;
}

var host = new FrontHost();
PluginContext.Log = new ConsoleLog();
PluginContext.Operations = host;
PluginContext.Notifications = host;

using (new Plugin())
{
  Console.WriteLine("MiviTor started; press Enter to stop.");
  Console.ReadLine();
}

return 0;
