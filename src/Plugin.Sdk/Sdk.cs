/*
 * Shared plug-in SDK pieces: a marker attribute and marker interface that the container scan looks
 * for, Newtonsoft JSON shortcuts, and a static slot for the built container.
 */
using Autofac;
using Newtonsoft.Json;

namespace Plugin.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IWorker
    {
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        public static IContainer Container { get; set; }
    }
}
