/*
 * Answers the bare root with a greeting text from resources and /version with the executing
 * assembly's file version, minus its last component.
 */
using Nancy;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using TelbeTra.Properties;

namespace TelbeTra.Modules
{
    public class RootModule : NancyModule
    {
        public RootModule()
        {
            Get["/"] = _ => Response.AsText(Resources.greetings);

            Get["/version"] = _ =>
                {
                    string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    return version.Substring(0, version.LastIndexOf("."));
                };
        }
    }
}
