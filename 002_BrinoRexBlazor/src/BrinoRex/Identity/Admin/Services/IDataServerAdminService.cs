using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>Administers the sync schemas of the data server at a base URL.</summary>
public interface IDataServerAdminService
{
    Task<IReadOnlyList<SyncSchemaCatalogItemInfo>> GetSyncSchemaCatalogAsync(string baseUrl);
    Task<IReadOnlyList<InstalledSyncSchemaManifestInfo>> GetInstalledSyncSchemasAsync(string baseUrl);
    Task<SyncSchemaInstallResult> InstallSyncSchemaAsync(string baseUrl, SyncSchemaInstallRequest request);
}
