// Stand-in for WPF's System.Windows.Data.BindingOperations: iikoFront is a WPF program, and WPF doesn't run here.
using System.Collections;

namespace System.Windows.Data
{
    public static class BindingOperations
    {
        /// <summary>In WPF, views that read the collection take this lock; no view reads it here.</summary>
        public static void EnableCollectionSynchronization(IEnumerable collection, object lockObject)
        {
        }
    }
}
