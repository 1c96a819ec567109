/*
 * OWIN startup class that maps SignalR and then Nancy, with the project's Bootstrapper, into the
 * pipeline. A static flag makes later Configuration calls return without registering anything
 * again. Errors are logged and swallowed.
 */
using System;
using Owin;
using Nancy;
using Microsoft.AspNet.SignalR;
using Nancy.Owin;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Nancy
{
    internal class StartupNowin
    {
        private static bool _configured;

        public void Configuration(IAppBuilder app)
        {
            try
            {
                if (_configured)
                {
                    return;
                }

                app.MapSignalR();

                app.UseNancy(options =>
                {
                    options.Bootstrapper = new Bootstrapper();
                });

                // Set only after both registrations succeed, so an attempt that threw can run
                // again.
                _configured = true;
            }
            catch (Exception ex)
            {
                IoC.Resolve<ILogger>()?.Fatal(ex, "Startup configuration error");
            }
        }
    }
}
