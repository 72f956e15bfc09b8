// Stands in for the Windows Runtime on this machine: the package identity and app list of
// Windows.ApplicationModel. There is no packaged app to launch here.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync()
        {
            return Task.FromResult<IReadOnlyList<AppListEntry>>(new[] { new AppListEntry() });
        }
    }

    public sealed class PackageId
    {
        public string FamilyName { get { return "RenvoRix"; } }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        /// <summary>No UWP app can be started on this machine, so the launch reports false.</summary>
        public Task<bool> LaunchAsync()
        {
            return Task.FromResult(false);
        }
    }
}
