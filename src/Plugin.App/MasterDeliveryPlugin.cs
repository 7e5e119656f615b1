/*
 * Starts the plug-in by building an Autofac container over the front's services, the settings
 * file, the delivery client and every IWorker type in this assembly. It then resolves eagerly the
 * types marked with PrecreationAttribute. The container is also stored in
 * Plugin.Sdk.Wpf.PluginContext. Disposing the plug-in disposes the container and the singletons it
 * owns, while the front's services, registered as externally owned, are left alone.
 */
using Autofac;
using Client.MasterDelivery;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using LazyCache;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using System.Reflection;

namespace Plugin.App
{
    /// <summary>The class that iikoFront creates to start the plug-in, and disposes to stop it.</summary>
    public class MasterDeliveryPlugin : IFrontPlugin
    {
        private readonly IContainer _container;

        public MasterDeliveryPlugin()
        {
            var assembly = GetType().Assembly;
            var builder = new ContainerBuilder();
            // A singleton logger writing MasterDelivery.log beside the plug-in's assembly; the
            // container disposes it, closing the file, on Dispose.
            builder.Register(_ => new LoggerConfiguration()
                    .WriteTo.File(Path.Combine(Path.GetDirectoryName(assembly.Location), "MasterDelivery.log"))
                    .CreateLogger())
                .As<ILogger>().SingleInstance();
            // Not a singleton, so each resolve asks the front for new credentials.
            builder.Register(_ => PluginContext.Operations.GetCredentials()).As<ICredentials>();
            builder.RegisterInstance(PluginContext.Operations).ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).ExternallyOwned();
            builder.Register(_ => new CachingService()).As<IAppCache>().SingleInstance();
            builder.RegisterType<BaseConfigurationService<MasterDeliveryConfig>>().SingleInstance();
            // The config and the client below are built per dependency, so each resolve rereads
            // the JSON file. A client resolved after the file changes uses the new server.
            builder.Register(c => c.Resolve<BaseConfigurationService<MasterDeliveryConfig>>().Get());
            builder.RegisterType<MasterDeliveryClient>().As<IMasterDeliveryClient>();
            // Workers are singletons, so the instance resolved eagerly below is the one every
            // later resolve gets.
            builder.RegisterAssemblyTypes(assembly).AssignableTo<IWorker>().SingleInstance();
            _container = Plugin.Sdk.Wpf.PluginContext.Container = builder.Build();

            foreach (var worker in assembly.GetTypes().Where(type => type.IsDefined(typeof(PrecreationAttribute))))
            {
                _container.Resolve(worker);
            }
        }

        public void Dispose() => _container.Dispose();
    }
}
