/*
 * Reads the settings file anew on every Get. Changed emits freshly read settings after the file is
 * changed, created or renamed. A burst of events gives one read 500 ms after the last event. A
 * failed read, such as JSON caught mid-write, makes Retry resubscribe instead of ending the
 * stream, and that burst then yields no value.
 */
using Plugin.Sdk.Extensions;
using System.Reactive.Linq;

namespace Plugin.Sdk.Services
{
    /// <summary>Settings of type T, kept in the JSON file T.json beside the plug-in.</summary>
    public class BaseConfigurationService<T> : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetDirectoryName(typeof(T).Assembly.Location), typeof(T).Name + ".json");
        private readonly FileSystemWatcher _watcher;

        public BaseConfigurationService()
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path)) { EnableRaisingEvents = true };
            Changed = new[] { nameof(_watcher.Changed), nameof(_watcher.Created), nameof(_watcher.Renamed) }
                .Select(name => Observable.FromEventPattern<FileSystemEventArgs>(_watcher, name))
                .Merge()
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(_ => Get())
                .Retry();
        }

        public IObservable<T> Changed { get; }

        public T Get() => File.ReadAllText(_path).GetObjectFromJson<T>();

        public void Dispose() => _watcher.Dispose();
    }
}
